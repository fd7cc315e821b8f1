/*
 * Builds the palette's Decide rows (Problem objects) from style conflicts grouped across drawings,
 * and from block names and hatches that Assign remembered. FindingFor reads the item, variant and
 * kind from a group's first conflict and merges every conflict's per-drawing counts into one
 * path-to-count map. It then branches on the delta family (style, gap, fault, otherwise work tags)
 * to fill in the row's sentence, a per-drawing sentence callback, the tiles and the fix wording.
 * Most branches finish by handing the merged counts to LegsFor to build per-drawing legs.
 * AssignNameFindings first gathers AssignHatchFindings rows, then adds one row per name in
 * _deltaAssignAt. Both read the shared _deltaAssignAt and _deltaAssignHatchAt maps, and a failed
 * database read drops rows instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Autodesk.AutoCAD.ApplicationServices;
using LandscapeSuite.Data;

namespace LandscapeSuite.UI
{
    public partial class SuitePalette : UserControl
    {
        /// <summary>
        /// One Decide row per (item, variant, kind), merged across drawings: what the drawings
        /// are wearing beside what the project decided, a count beside each, and per-drawing
        /// legs that carry their own fix wording.
        /// </summary>
        private LandscapeSuite.Core.Problem FindingFor(List<StyleConflict> g,
            Dictionary<string, LandscapeSuite.Data.DrawingScanInfo> scans, HashSet<string> unitPaths,
            Dictionary<string, Dictionary<string, string>> lightIds)
        {
            // Only the first conflict's item, variant, kind and Current shape the row, so every
            // entry in the group should share them; an empty group throws here.
            var first = g[0];
            string kind = first.Kind ?? "", variant = first.VariantKey ?? "";
            var def = DefById(first.DefId);
            // If the item is not found in the project, the conflict's own DefName is used, and
            // then "an item".
            string name = def != null ? def.Name : (first.DefName ?? "an item");
            string vw = VariantWords(variant);
            // The head is the item name alone when VariantWords gives nothing; otherwise the name
            // and variant words are joined with a dash.
            string head = name + (vw.Length > 0 ? " — " + vw : "");
            // Without a found item the area is empty, so neither the plant nor the fitting wording
            // applies to the counted unit.
            string area = def != null ? LandscapeSuite.Core.Domain.Of(def, _cats) : "";
            var unplanted = area == "soft";
            var light = area == "light";   // a luminaire reads as a plan mark
            // The second argument is true only for hatch kinds (h1, h2, ph) whose first conflict
            // is a notice or has no decided value; DeltaFamilyOf uses it to pick the family.
            string family = LandscapeSuite.Core.AuditRules.DeltaFamilyOf(kind, (kind == "h1" || kind == "h2" || kind == "ph")
                && (first.Notice || string.IsNullOrEmpty(first.Current)));
            // The row key comes from the first conflict, so every conflict merged into this row
            // shares one key.
            string key = DeltaKey(first.DefId, kind, variant);

            // The word the counted things go by.
            string unit = (kind == "h1" || kind == "h2" || kind == "ph" || kind == "miss"
                       || kind == "lay" || kind == "border") ? "areas"
                       : kind == "code" ? "tags"
                       : unplanted ? "plants"
                       : light ? "fittings"
                       : kind == "sym" ? "blocks"
                       : area == "hard" ? "areas" : "blocks";

            // Counts are summed per drawing path, ignoring case. For example, {"A.dwg":3} and
            // {"a.DWG":2} from two conflicts become one entry of 5.
            var allFiles = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            int all = 0;
            // A laid row's folded rows keep their own count (see LaidAreaRow).
            var foldFiles = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // Folded border rows inside a laid-area group are tallied apart, so LaidAreaRow.Count
            // can combine them with the plain rows instead of simply adding them.
            int foldAll = 0;
            bool isLay = kind == "lay";
            foreach (var s in g)
            {
                // Folding is decided per conflict from its own Kind, and only inside a group whose
                // first kind is "lay".
                bool fold = isLay && LandscapeSuite.Core.Laying.LaidAreaRow.Folds(s.Kind);
                if (fold) foldAll += s.N; else all += s.N;
                var dict = fold ? foldFiles : allFiles;
                foreach (var kv in s.PerPath)
                {
                    // Counts under an empty path still add to the total but produce no drawing
                    // leg.
                    if (string.IsNullOrEmpty(kv.Key)) continue;
                    // TryGetValue leaves prev at 0 for a path seen for the first time.
                    int prev; dict.TryGetValue(kv.Key, out prev);
                    dict[kv.Key] = prev + kv.Value;
                }
            }
            // Only laid-area groups with folded rows take this path; every other group keeps the
            // plain sums.
            if (foldFiles.Count > 0 || foldAll > 0)
            {
                // When no drawing path was recorded, this combined total stands; otherwise the
                // per-file sum below replaces it.
                all = LandscapeSuite.Core.Laying.LaidAreaRow.Count(all, foldAll);
                foreach (var kv in foldFiles)
                {
                    int n; allFiles.TryGetValue(kv.Key, out n);
                    // Each drawing's plain and folded counts are combined the same way as the
                    // totals, including drawings that only have folded rows.
                    allFiles[kv.Key] = LandscapeSuite.Core.Laying.LaidAreaRow.Count(n, kv.Value);
                }
                // When any drawing is counted, the per-file counts win.
                if (allFiles.Count > 0) { int m = 0; foreach (int v in allFiles.Values) m += v; all = m; }
            }

            // Every conflict row gets Rank 10 plus its family's rank, which keeps it numerically
            // apart from the Assign rows below (Rank 3).
            var p = new LandscapeSuite.Core.Problem
            {
                Producer = "Δ", Key = key, Family = family, ItemId = first.DefId, VariantKey = variant,
                Kind = kind, Sev = LandscapeSuite.Core.Severity.Decide,
                Rank = 10 + LandscapeSuite.Core.DeltaFamily.Rank(family),
                Icon = LandscapeSuite.Core.DeltaFamily.Glyph(family),
            };
            // hatchWord stays empty for tag, layer and similar kinds; it only feeds the gap
            // wording and the stale-symbol note.
            string hatchWord = kind == "h1" ? "Background Hatch" : kind == "h2" ? "Overlay Hatch"
                              : kind == "ph" ? "plant hatch" : kind == "sym" ? (light ? "mark" : "plan symbol") : "";

            // Style rows set the decided tile beside one drawn tile per conflict, in the same
            // order as g.
            if (family == "style")
            {
                // Each group's actual appearance — a symbol that is in no palette is said as such.
                var drawnTiles = new List<LandscapeSuite.Core.DeltaTile>();
                var decidedParts = new List<string>();
                foreach (var s in g)
                {
                    // Each drawn tile carries its conflict's total count; a tile whose observed
                    // value is not a known project symbol gets a substitute picture.
                    var td = TileFor(kind, s.Observed, s.N, false);
                    if (td.NotKnown) NotKnownPicture(td, s, first.DefId);
                    drawnTiles.Add(td);
                    // Each part reads as the tile's words plus "×N", e.g. "… ×4"; unknown symbols
                    // are described instead of named.
                    decidedParts.Add((td.NotKnown ? "with a symbol that is not one of the project's symbols"
                                                  : HatchWords(kind, td)) + " ×" + s.N);
                }
                // How many areas already agree with the decided standard.
                int agreeN; _deltaAgree.TryGetValue(first.DefId + "\n" + variant + "\n" + kind, out agreeN);
                // agreeN stays 0 when _deltaAgree has no entry under "item\nvariant\nkind", and
                // then the "(n agree)" clause is left out.
                var decided = TileFor(kind, first.Current, agreeN, true);
                p.Decided = decided;
                p.Drawn = drawnTiles;
                // Singular wording comes from trimming trailing s's: with all = 1, "areas" becomes
                // "area is"; with all = 3 the text reads "3 areas are".
                p.Text = head + " — " + all + " " + (all == 1 ? unit.TrimEnd('s') + " is" : unit + " are")
                       + " drawn " + string.Join(" · ", decidedParts.ToArray())
                       + "; the project decided " + HatchWords(kind, p.Decided)
                       + (agreeN > 0 ? " (" + agreeN + " agree)" : "") + ".";

                // The same account with one drawing's own share of the areas.
                var gLocal = g; var drawnLocal = drawnTiles; string unitL = unit; string kindL = kind;
                // The per-drawing sentence lists only conflicts with a positive count in drawing
                // pth, and returns null when none has one, so a drawing with no share gets no
                // tailored text.
                p.TextFor = (pth, n) =>
                {
                    var ds = new List<string>();
                    for (int i = 0; i < gLocal.Count; i++)
                    {
                        // drawnLocal[i] matches gLocal[i] because both lists were filled in one
                        // pass over g.
                        int c; if (gLocal[i].PerPath != null && gLocal[i].PerPath.TryGetValue(pth, out c) && c > 0)
                            ds.Add(HatchWords(kindL, drawnLocal[i]) + " ×" + c);
                    }
                    return ds.Count == 0 ? null : head + " — " + n + " " + (n == 1 ? unitL.TrimEnd('s') + " is" : unitL + " are")
                        + " drawn " + string.Join(" · ", ds.ToArray()) + "; the project decided " + HatchWords(kindL, decided) + ".";
                };
                // A plan symbol that is no longer in the library cannot be redrawn (the legs say why).
                bool inLibrary = kind != "sym" || Db.GetCategorySymbol(first.Current) != null;
                // A null note lets LegsFor offer the redraw; a non-null note is passed to every
                // leg as the reason the redraw cannot go ahead as planned.
                string staleNote = null;
                // Symbols are checked against the category library; any other kind with nothing to
                // redraw to gets the generic note.
                if (!LandscapeSuite.Core.AuditRules.CanRedraw(kind, first.Current, inLibrary))
                    staleNote = kind == "sym" ? "the decided " + hatchWord + " is not in the library any more"
                                              : "nothing decided to redraw to";
                else if (kind != "sym")
                {
                    // A pattern whose .pat file is missing is said before a redraw is offered.
                    string pat = MissingPatternOf(first.Current);
                    // MissingPatternOf returns a pattern name only when its .pat file cannot be
                    // found; null means the redraw is offered with no note.
                    if (pat != null) staleNote = pat + ".pat is not in the project or the library's Hatches folder — put it back first (it is drawn as another pattern meanwhile)";
                }
                // The leg wording depends on whether the drawing is already open: an open drawing
                // is redrawn in place, a closed one is opened first.
                p.Drawings = LegsFor(allFiles, scans, unitPaths, kind, def, staleNote,
                    (n, open) => (open ? "Fix redraws the " : "Fix opens it and redraws the ") + n + " as " + decided.Label + ".");
                return p;
            }

            if (family == "gap")
            {
                // Gap rows change only project data, except the lost-hatch case below.
                p.DataOnly = true;
                if (kind == "miss")
                {
                    // An area that lost its hatch is fixed in the drawings, not in the data.
                    p.DataOnly = false;
                    string what = first.Observed ?? "a hatch", pat = first.Current ?? "";
                    // The decided tile is always built as kind "h1" here, whatever kind the
                    // missing hatch had.
                    p.Decided = TileFor("h1", pat, 0, true);
                    // The full sentence always uses the plural; only the per-drawing callback
                    // switches to "lost its" when a drawing has one.
                    p.Text = head + " — " + all + " " + unit + " lost their " + what + "; the project decided " + pat + ".";
                    string unitM = unit;
                    p.TextFor = (pth, n) => head + " — " + n + " " + (n == 1 ? unitM.TrimEnd('s') + " lost its " : unitM + " lost their ")
                        + what + "; the project decided " + pat + ".";
                    p.Drawings = LegsFor(allFiles, scans, unitPaths, kind, def, null,
                        (n, open) => (open ? "Fix rebuilds the " : "Fix opens it and rebuilds the ") + n + " " + what + " as " + pat + " over the surviving boundary.");
                    return p;
                }
                // Counts are shown beside tile labels only when more than one style is worn; a
                // single style needs no split.
                var gotTiles = new List<LandscapeSuite.Core.DeltaTile>();
                var gotWords = new List<string>();
                foreach (var s in g)
                {
                    var td = TileFor(kind, s.Observed, s.N, false);
                    gotTiles.Add(td);
                    gotWords.Add(td.Label + (g.Count > 1 ? " ×" + s.N : ""));
                }
                p.Drawn = gotTiles;
                {
                    string files = FilesOf(allFiles);
                    p.Text = head + " — this project never decided a " + hatchWord + ", but " + all + " " + unit
                           + " in " + files + " already wear " + string.Join(" · ", gotWords.ToArray()) + ".";
                    // Only a single worn style gets a direct Fix through the dfixdata door; with
                    // several styles the user picks one through a tile's Use This.
                    if (g.Count == 1)
                    {
                        p.Consequence = "Fix makes " + gotTiles[0].Label + " the project's " + hatchWord + " — no drawing touched.";
                        p.Fix = "Fix";
                        p.FixDoor = "dfixdata:" + key;
                    }
                    else p.Consequence = "The drawings wear " + g.Count + " different styles — Use This under a tile makes it the project's " + hatchWord + "; no drawing is touched.";
                    // Gap legs get a fixed note and no consequence builder, because nothing in the
                    // drawings is redrawn.
                    p.Drawings = LegsFor(allFiles, scans, unitPaths, kind, def, "nothing decided to redraw to", null);
                    return p;
                }
            }

            if (family == "fault")
            {
                if (kind == "share")
                {
                    // A shared mark is a project-data fault: the row gets no legs and no
                    // per-drawing text, and its fix opens the item's card.
                    p.DataOnly = true;
                    p.Text = "Mark " + (first.Observed ?? "?") + " is worn by two articles — " + (first.Current ?? name) + ". Fix opens the card to re-pick one.";
                    p.Consequence = "Fix opens " + name + "'s card to re-pick its mark — no drawing touched.";
                    p.Fix = "Re-Pick the Mark";
                    p.FixDoor = "dfixdata:" + key;
                    return p;
                }
                string want = first.Current ?? "";
                string obs = first.Observed ?? "";
                if (kind == "layer")
                {
                    p.Text = head + " — " + all + " " + unit + " on layer \"" + obs + "\"; the project maps it to \"" + want + "\".";
                    string unitL = unit;
                    p.TextFor = (pth, n) => head + " — " + n + " " + (n == 1 ? unitL.TrimEnd('s') : unitL) + " on layer \"" + obs + "\"; the project maps it to \"" + want + "\".";
                    // Layer faults move objects to the layer the project maps the item to; open
                    // and closed drawings get different wording.
                    p.Drawings = LegsFor(allFiles, scans, unitPaths, kind, def, null,
                        (n, open) => (open ? "Fix moves the " : "Fix opens it and moves the ") + n + " to " + want + " — one undo.");
                    // A locked layer is named in an open drawing's consequence.
                    foreach (var leg in p.Drawings)
                        if (leg.IsOpen)
                        {
                            // Only open drawings are checked for a locked layer; the note replaces
                            // the consequence's final period, e.g. "… — one undo." becomes "… —
                            // one undo (note).".
                            string locked = LockedLayerNote(leg.Path, obs, leg.Count);
                            if (locked != null) leg.Consequence = leg.Consequence.TrimEnd('.') + " (" + locked + ").";
                        }
                    return p;
                }
                if (kind == "ovr")
                {
                    // Overrides are properties typed on the object (obs) rather than taken from
                    // its layer; the fix sets them back to ByLayer.
                    p.Text = head + " — " + all + " " + unit + " carry " + obs + " typed on the object; the layer standard is ByLayer.";
                    string unitO = unit;
                    p.TextFor = (pth, n) => head + " — " + n + " " + (n == 1 ? unitO.TrimEnd('s') + " carries " : unitO + " carry ")
                        + obs + " typed on the object; the layer standard is ByLayer.";
                    p.Drawings = LegsFor(allFiles, scans, unitPaths, kind, def, null,
                        (n, open) => (open ? "Fix sets the " : "Fix opens it and sets the ") + n + " back to ByLayer — one undo.");
                    return p;
                }
                if (kind == "border")
                {
                    p.Text = head + " — Border Out of Date: " + all + " " + (all == 1 ? unit.TrimEnd('s') : unit) + " — the outline has moved since the border was laid.";
                    string unitB = unit;
                    p.TextFor = (pth, n) => head + " — Border Out of Date: " + n + " " + (n == 1 ? unitB.TrimEnd('s') : unitB) + " — the outline has moved since the border was laid.";
                    // Border rows are redone rather than kept, which is why the fix word is
                    // Redraw.
                    p.FixWord = "Redraw"; // a replay, nothing kept
                    p.Drawings = LegsFor(allFiles, scans, unitPaths, kind, def, null,
                        (n, open) => (open ? "" : "Opens it, then ")
                            + "lays the border of the " + n + " again on the outline as it is now — the band redrawn, the field shrunk to it — one undo, under LSBORDER.");
                    return p;
                }
                if (kind == "lay")
                {
                    // These flags are gathered from the non-folded conflicts' observed strings and
                    // decide which clauses the headline, tip and sentence carry.
                    bool tile = false, moved = false, limit = false, pmoved = false, prints = false, print = false, printUnread = false;
                    string wore = null;
                    // If reading the variant's Prints As fails, the error is noted and pa stays
                    // empty, and stale detection compares against that empty value.
                    string pa = ""; try { pa = LandscapeSuite.Core.PrintsAsRead.Want(first.DefId, variant); } // the variant's own setting
                    catch (Exception ex) { LandscapeSuite.Core.Fault.Note(nameof(SuitePalette) + " — the variant's Prints As was not read for its row", ex); }
                    bool band = false;
                    foreach (var s in g)
                    {
                        // A folded border row speaks only through the band clause.
                        if (LandscapeSuite.Core.Laying.LaidAreaRow.Folds(s.Kind)) { band = true; continue; }
                        // The observed string holds the hatch mark before the first '|' and flag
                        // tokens after it. For example, "X|moved|pres" gives mark "X" and sets
                        // moved and prints.
                        string wear = s.Observed ?? "";
                        int bar = wear.IndexOf('|');
                        string mark = bar >= 0 ? wear.Substring(0, bar) : wear;
                        // Any mark differing from the decided one (ignoring case) counts as a
                        // changed tile, and wore keeps the first such mark for the wording.
                        if (!string.Equals(mark, want, StringComparison.OrdinalIgnoreCase)) { tile = true; if (wore == null) wore = mark; }
                        if (wear.Contains("|moved")) moved = true;
                        if (wear.Contains("|pres")) prints = true;
                        if (wear.Contains("|limit")) limit = true;
                        if (wear.Contains("|pmoved")) pmoved = true;
                        string paw = LandscapeSuite.Core.PrintsAs.ObservedIn(wear);
                        // A stale Prints As with no recorded value means the area was laid before
                        // the setting existed, which changes the clause used.
                        if (LandscapeSuite.Core.PrintsAs.Stale(paw, pa))
                        {
                            print = true;
                            if (string.IsNullOrEmpty(paw)) printUnread = true; // laid before the record
                        }
                    }
                    // The item head: the variant's own size, so two articles that share a name are told apart.
                    string item = name + (LandscapeSuite.Drawing.LayHatch.SizeWords(!string.IsNullOrEmpty(want) ? want : wore) is var sw && sw.Length > 0 ? " " + sw : "");
                    // The reasons are added in a fixed order: tile change, moved outline, line
                    // limit, moved print overlay, then Prints As. The tip and sentences list them
                    // in that order.
                    var why = new List<string>();
                    if (tile) why.Add(LandscapeSuite.Drawing.LayHatch.ChangeWords(wore, want));
                    if (moved) why.Add("the outline they were set out from has changed" + (prints ? ", and its Presentation" : ""));
                    if (limit) why.Add("they are close to AutoCAD's line limit — past it AutoCAD fills them solid");
                    if (pmoved) why.Add("they moved, and their colours' greys and patterns no longer sit on them");
                    if (print) why.Add(printUnread
                        ? "their colours do not print as greys or patterns yet (laid before Prints As) — the variant prints them " + PrintsAsWords(first.DefId, variant)
                        : "the variant's Prints As changed — it prints them " + PrintsAsWords(first.DefId, variant) + " now");
                    // Nothing to set the hatch to, or past the line limit.
                    bool unsettable = want.Length == 0 || limit;
                    // The folded band is passed separately, so the sentence can mention it even
                    // when no other reason applies.
                    p.Text = LandscapeSuite.Core.Laying.LaidAreaRow.Sentence(head, all, why.ToArray(), band);
                    p.TextFor = (pth, n) => LandscapeSuite.Core.Laying.LaidAreaRow.Sentence(head, n, why.ToArray(), band);
                    string woreW = wore; string wantW = want;
                    string paWords = print ? PrintsAsWords(first.DefId, variant) : "";
                    // The headline's clauses, worded for one area or for several.
                    Func<bool, List<string>> clauses = one =>
                    {
                        // Clauses are built in a different order from the reasons, and the
                        // pronouns and verbs follow the one/many choice passed in.
                        var cs = new List<string>();
                        string them = one ? "it" : "them", their = one ? "its" : "their";
                        if (tile) cs.Add(LandscapeSuite.Drawing.LayHatch.HeadWords(woreW, wantW, one));
                        if (print) cs.Add(printUnread
                            ? (one ? "does" : "do") + " not print " + their + " colours as greys or patterns yet; its card prints them " + paWords
                            : (one ? "prints" : "print") + " " + their + " colours as before; its card now prints them " + paWords);
                        if (moved) cs.Add((one ? "was" : "were") + " set out from an outline that has changed since");
                        if (pmoved) cs.Add((one ? "has" : "have") + " moved; " + their + " colours' greys and patterns no longer sit on " + them);
                        if (limit) cs.Add((one ? "is" : "are") + " close to AutoCAD's line limit; past it AutoCAD fills " + them + " solid");
                        if (band) cs.Add(LandscapeSuite.Core.Laying.LaidAreaRow.BandClause(one));
                        return cs;
                    };
                    // The headline is singular only when the merged total is exactly 1; the
                    // per-drawing version decides this from that drawing's own count.
                    p.Head = LandscapeSuite.Core.Laying.LaidAreaRow.Headline(item, all, clauses(all == 1));
                    p.HeadFor = (pth, n) => LandscapeSuite.Core.Laying.LaidAreaRow.Headline(item, n, clauses(n == 1));
                    // The tip joins the variant words and the reasons with " · ", adding the band
                    // clause last, with a separator only if a reason came before it.
                    p.Tip = LandscapeSuite.Core.HealthRowFold.Plain((vw.Length > 0 ? vw + " · " : "") + string.Join(" · ", why.ToArray())
                        + (band ? (why.Count != 0 ? " · " : "") + "the band: the outline has moved since it was laid" : ""));
                    p.MainWord = "Re-Lay";
                    p.ReLayLine = LandscapeSuite.Core.Laying.LaidAreaRow.ReLayLine(all == 1, tile || print);
                    // When the worn hatch differs and is known, the keep line names its bond;
                    // otherwise it speaks of the area or areas as left.
                    p.FixLine = "keep " + (tile && !string.IsNullOrEmpty(wore) ? "your " + LandscapeSuite.Drawing.LayHatch.BondWords(wore)
                                                                               : (all == 1 ? "it as you left it" : "them as you left them")) + "; the row goes";
                    p.Fix2Line = "re-lay, then open the Laying tab";
                    p.FixWord = "Keep As Edited"; p.Fix2Word = "Re-Lay & Edit";
                    p.Fix2Tip = LandscapeSuite.Core.Laying.LaidAreaRow.ReLayTip(all, band, unsettable);
                    p.ReLayWord = "Re-Lay";
                    p.ReLayTip = LandscapeSuite.Core.Laying.LaidAreaRow.ReLayNowTip(all, band, unsettable);
                    // Each leg's wording comes from LaidAreaRow.KeepWords with the drawing's
                    // count, its open state and whether a band folded in.
                    p.Drawings = LegsFor(allFiles, scans, unitPaths, kind, def, null,
                        (n, open) => LandscapeSuite.Core.Laying.LaidAreaRow.KeepWords(n, open, band));
                    return p;
                }
                // Every fault kind not handled above gets this uneven-scale wording, which treats
                // obs as the description of the scale worn.
                p.Text = head + " — " + all + " " + unit + " are " + obs + "; a plan symbol is scaled evenly.";
                string unitS = unit;
                p.TextFor = (pth, n) => head + " — " + n + " " + (n == 1 ? unitS.TrimEnd('s') + " is " : unitS + " are ")
                    + obs + "; a plan symbol is scaled evenly.";
                p.Drawings = LegsFor(allFiles, scans, unitPaths, kind, def, null,
                    (n, open) => (open ? "Fix resets the " : "Fix opens it and resets the ") + n + " to an even scale — the reference's factors, never the geometry; one undo.");
                return p;
            }

            // Work tags: one announcement per tag text.
            var phrases = new List<string>();
            // Tag rows are reached by any family other than style, gap and fault; each conflict
            // adds one phrase for its observed tag text.
            foreach (var s in g)
                phrases.Add(s.N + (s.N == 1 ? " tag still reads " : " tags still read ") + Quote(s.Observed));
            string wantCode = first.Current ?? "";
            // The decided code follows the item name only when it is non-empty; the variant words
            // follow when present.
            p.Text = name + (string.IsNullOrEmpty(wantCode) ? "" : " " + wantCode)
                   + (vw.Length > 0 ? " — " + vw : "")
                   + " — " + string.Join(" · ", phrases.ToArray()) + "; the schedule code is " + Quote(wantCode) + ".";
            var gLocalT = g; string wantCodeT = wantCode;
            // As with the style rows, a drawing without a positive count for any tag text gets
            // null.
            p.TextFor = (pth, n) =>
            {
                var parts = new List<string>();
                foreach (var s in gLocalT)
                {
                    int c; if (s.PerPath != null && s.PerPath.TryGetValue(pth, out c) && c > 0)
                        parts.Add(c + (c == 1 ? " tag still reads " : " tags still read ") + Quote(s.Observed));
                }
                return parts.Count == 0 ? null : name + (string.IsNullOrEmpty(wantCodeT) ? "" : " " + wantCodeT)
                    + (vw.Length > 0 ? " — " + vw : "") + " — " + string.Join(" · ", parts.ToArray())
                    + "; the schedule code is " + Quote(wantCodeT) + ".";
            };
            // The legs offer to update tags, with "tag" or "tags" chosen from each drawing's
            // count.
            p.Drawings = LegsFor(allFiles, scans, unitPaths, kind, def, null,
                (n, open) => (open ? "Fix updates the " : "Fix opens it and updates the ") + n + (n == 1 ? " tag." : " tags."));
            return p;
        }

        /// <summary>
        /// Decide rows for names that Assign gave a library item in another drawing, while
        /// these drawings still carry plain blocks by that name — one row per name, after
        /// the rows for hatches due to their remembered assignment.
        /// </summary>
        private List<LandscapeSuite.Core.Problem> AssignNameFindings(Dictionary<string, DrawingScanInfo> scans,
                                                                     HashSet<string> unitPaths)
        {
            // Hatch rows come first in the result, and are added even when no block name was
            // assigned.
            var result = new List<LandscapeSuite.Core.Problem>();
            // Hatches due to their remembered assignment — a separate pass, not gated on the block names.
            result.AddRange(AssignHatchFindings(scans, unitPaths));
            // Blocks wearing a name another drawing assigned, with a body to assign.
            if (_deltaAssignAt.Count == 0) return result;
            Dictionary<string, string> assignedNames;
            // If the database read fails, the hatch rows gathered so far are returned without name
            // rows.
            try { assignedNames = Db.AssignedNames(); } catch { return result; }
            foreach (var kv in _deltaAssignAt)
            {
                string ln = kv.Key ?? "";
                string body;
                // Names with no remembered body, or an empty one, get no row.
                if (!assignedNames.TryGetValue(ln, out body) || string.IsNullOrEmpty(body)) continue;
                BlockDef item = null;
                // A failed lookup is treated like a missing item and the name is skipped.
                try { item = Db.BlockJobFirst(body); } catch { item = null; }
                if (item == null) continue;
                int total = 0;
                foreach (int n in kv.Value.Values) total += n;
                // A name whose drawings all count zero gives no row.
                if (total <= 0) continue;
                // The key upper-cases the name with invariant rules, so names differing only in
                // case share one key.
                var pAN = new LandscapeSuite.Core.Problem {
                    Producer = "Δ", Key = "delta:assign:" + ln.ToUpperInvariant(),
                    Family = "style", ItemId = item.Id, Kind = "assignname",
                    Sev = LandscapeSuite.Core.Severity.Decide, Rank = 3,
                    Subject = ln,
                    What = total + " " + ln + " not yet " + item.Name,
                    Icon = LandscapeSuite.Core.DeltaFamily.Glyph("style"),
                    FixWord = "Assign",
                    Text = ln + " means " + item.Name + " on this project (assigned in another drawing), and " + total + " " + ln + " in " + FilesOf(kv.Value)
                         + " are still plain blocks: they count as nothing. Assign opens the window on them with "
                         + item.Name + " picked — one Ctrl+Z, never saved for you."
                };
                string nm = ln, itn = item.Name;
                // Legs get no item and no note; only the wording tells open drawings from closed
                // ones.
                pAN.Drawings = LegsFor(kv.Value, scans, unitPaths, "assignname", null, null,
                    (c, open) => open
                        ? "Assign opens the window on the " + c + " " + nm + ", " + itn + " picked. One undo; nothing is saved."
                        : "Open & Assign opens it in front, then the window on the " + c + " " + nm + ". One undo; nothing is saved.");
                result.Add(pAN);
            }
            return result;
        }

        /// <summary>
        /// Decide rows for hatches whose key wears a hatch remembered by Assign, one row
        /// per key, offering to assign them the remembered body.
        /// </summary>
        private List<LandscapeSuite.Core.Problem> AssignHatchFindings(
            Dictionary<string, DrawingScanInfo> scans, HashSet<string> unitPaths)
        {
            var result = new List<LandscapeSuite.Core.Problem>();
            // With nothing remembered per hatch key, the database is not read at all.
            if (_deltaAssignHatchAt.Count == 0) return result;
            Dictionary<string, string> assignedHatches;
            try { assignedHatches = Db.AssignedHatches(); } catch { return result; }
            foreach (var kv in _deltaAssignHatchAt)
            {
                string ln = kv.Key ?? "";
                string remembered;
                // Unlike block names, any remembered entry goes on to be split; an empty body is
                // caught after the split.
                if (!assignedHatches.TryGetValue(ln, out remembered)) continue;
                // The remembered value carries the body and its brief.
                string body, brief;
                // SplitRemembered separates the body name from its brief; only the body is used to
                // find the hatch item.
                LandscapeSuite.Core.AssignRules.SplitRemembered(remembered, out body, out brief);
                if (string.IsNullOrEmpty(body)) continue;
                BlockDef hatch = null;
                // A failed lookup is treated like an absent item and the key is skipped.
                try { hatch = Db.BlockJobFirst(body); } catch { hatch = null; }
                if (hatch == null) continue;
                int total = 0;
                foreach (int n in kv.Value.Values) total += n;
                if (total <= 0) continue;
                // The row's subject is the readable wording of the hatch key, not the raw key.
                string one = LandscapeSuite.Core.AssignRules.HatchKeyWords(ln);
                // The key uses the AssignHatchRowKey prefix plus the upper-cased hatch key,
                // keeping these rows apart from the block-name rows' "delta:assign:" keys.
                var pAN = new LandscapeSuite.Core.Problem {
                    Producer = "Δ", Key = AssignHatchRowKey + ln.ToUpperInvariant(),
                    Family = "style", ItemId = hatch.Id, Kind = "assignname",
                    Sev = LandscapeSuite.Core.Severity.Decide, Rank = 3,
                    Subject = one,
                    What = LandscapeSuite.Core.AssignRules.HatchRowWhat(total, hatch.Name),
                    Icon = LandscapeSuite.Core.DeltaFamily.Glyph("style"),
                    FixWord = "Assign",
                    Text = LandscapeSuite.Core.AssignRules.HatchRowText(
                        total, ln, hatch.Name, FilesOf(kv.Value))
                };
                string nm = hatch.Name;
                // "hatch" becomes "hatches" for any count other than 1 in a leg's wording.
                pAN.Drawings = LegsFor(kv.Value, scans, unitPaths, "assignname", null, null,
                    (c, open) => open
                        ? "Assign opens the window on the " + c + " hatch" + (c == 1 ? "" : "es")
                          + " like the one you assigned, " + nm + " picked. One undo; nothing is saved."
                        : "Open & Assign opens it in front, then the window on the " + c + " hatch"
                          + (c == 1 ? "" : "es") + ". One undo; nothing is saved.");
                result.Add(pAN);
            }
            return result;
        }
    }
}
