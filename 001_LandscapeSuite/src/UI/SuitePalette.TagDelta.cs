using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Controls;
using Autodesk.AutoCAD.ApplicationServices;
using LandscapeSuite.Annotation;
using LandscapeSuite.Core;
using LandscapeSuite.Data;
using LandscapeSuite.Drawing;

namespace LandscapeSuite.UI
{
    public partial class SuitePalette : UserControl
    {
        // Re-computes the whole-project tag verdict: the library master's
        // current bubble hash, every drawing's settled markers, its wires and
        // moved lines, and the library-missing flag -- each step
        // fault-isolated so one bad drawing never stops the rest. Pure
        // compare + log: nothing is written to a drawing.
        private void RebuildTagDeltaStrip(Dictionary<string, string> fpByPath,
                                          Dictionary<string, Dictionary<string, string>> cobByPath,
                                          Dictionary<string, HashSet<string>> wornByPath,
                                          List<LandscapeSuite.Core.TagAudit.CodeRow> codeFindings,
                                          Dictionary<string, string> wireByPath = null,
                                          Dictionary<string, int> movedByPath = null)
        {
            // Any exception thrown in the pass lands in the outer catch, so the strip keeps
            // whatever it held before this call.
            try
            {
                // Callers may omit the last two maps; empty ones keep the loops below free of null
                // checks, and they match paths case-insensitively like the other maps.
                if (wireByPath == null) wireByPath = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                if (movedByPath == null) movedByPath = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                // The inputs only count as empty when all six are empty. A null codeFindings
                // counts the same as an empty list.
                if (fpByPath.Count == 0 && cobByPath.Count == 0 && wornByPath.Count == 0
                    && wireByPath.Count == 0 && movedByPath.Count == 0
                    && (codeFindings == null || codeFindings.Count == 0))
                {
                    // Nothing to judge: log every earlier verdict as clear
                    // and empty the strip.
                    LogTagDeltaVerdicts(new List<KeyValuePair<string, string>>(), new List<string>(), false, null);
                    // The keyed rows, their kinds and the drawers are all rebuilt further down, so
                    // leaving early has to clear what the strip showed before.
                    _tagDeltaHealth.Clear();
                    _tagDeltaDetail.Clear();
                    return;
                }

                // The library master: its current bubble hash (null when the
                // file is gone or cannot be read), its kind and its path.
                string masterName, masterKind, masterPath;
                // libHash, masterName and masterPath each decide something different below. A null
                // masterName skips every master check. A null libHash leads to the file-exists
                // test instead of a compare.
                string libHash = CalloutPlacer.LibraryCalloutHash(out masterName, out masterKind, out masterPath);
                // The project's current settle, neutralised the same way as
                // each drawing's own line below.
                string uprightNeutral = LandscapeSuite.Core.TagStyleWords.BubblePathNeutral(
                    LandscapeSuite.Core.AuditRules.LandingNeutral(CalloutPlacer.CurrentPrefsFpFields()));
                // One Document snapshot for this pass.
                HashSet<string> openDocPaths = DrawingScanner.OpenDocPaths();
                // The block name the library master is imported under.
                string masterBlockName = null;
                // If the block name cannot be worked out, masterBlockName stays null, and every
                // worn-bubble check below is switched off for this pass.
                try
                {
                    // CobDefName turns a library id into the block name a drawing stores, and worn
                    // markers are compared against that name.
                    if (masterName != null) masterBlockName = CalloutPlacer.CobDefName(masterName);
                }
                catch { }
                // Each kind the project loads its own bubble for, with that
                // bubble's block NAME; "" is the default bubble.
                var chosen = new Dictionary<string, string>(StringComparer.Ordinal); // kind -> block name (null = no block)
                // Each block id appears only once, because its source hash is computed per drawing
                // and a duplicate would add its name twice.
                var chosenDefs = new List<CalloutBlock>();                           // those blocks, for the settled-version test
                // The default kind is keyed by the empty string. The master's block is set before
                // the per-kind lookup, so it is present even when that lookup throws.
                chosen[""] = masterBlockName;
                try
                {
                    var ch = LandscapeSuite.Data.Db.ChosenBubblesByKind();
                    // def stays null when no default bubble is chosen, and Differs is then asked
                    // against null.
                    ch.TryGetValue("", out var def);
                    foreach (string k in LandscapeSuite.Core.BubbleKinds.Kinds)
                    {
                        // A kind that carries the same bubble as the default gets no entry of its
                        // own, so it falls back to the "" entry.
                        if (!ch.TryGetValue(k, out var c) || !LandscapeSuite.Core.BubbleKinds.Differs(c, def)) continue;
                        // A null value means the kind was chosen with no block at all, which is
                        // not the same thing as having no entry.
                        chosen[k] = c.Block != null ? CalloutPlacer.CobDefName(c.Block.Id) : null;
                        // A block with no source path has nothing to hash against, so it is never
                        // tested for a settled version.
                        if (c.Block != null && !string.IsNullOrEmpty(c.Block.SourceRelPath) && !chosenDefs.Exists(b => b.Id == c.Block.Id))
                            chosenDefs.Add(c.Block);
                    }
                }
                catch (Exception k) { Fault.Note("SuitePalette.RebuildTagDeltaStrip — the kinds' bubbles", k); }
                // Block NAME -> the bubble's name in the library, so a worn
                // block can be named the way the Callouts tab names it.
                var bubbleBlocks = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                try
                {
                    // When two bubbles map to the same block name, the later one wins. A missing
                    // name shows as "?".
                    foreach (var b in Db.TagBubbles())
                        if (b != null && !string.IsNullOrEmpty(b.Id))
                            bubbleBlocks[CalloutPlacer.CobDefName(b.Id)] = b.Name ?? "?";
                }
                catch { }
                // Each entry pairs a path with the hash the drawing carries. Only one entry per
                // drawing is kept, even when several bubbles differ.
                var checkedLine = new List<KeyValuePair<string, string>>();
                var staleOrder = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
                var staleList = new List<string>();
                var staleDetail = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // detail rows ([prop, theirs, the project's], as PrefsFpRows)
                // per stale drawing
                var staleRows = new Dictionary<string, List<string[]>>(StringComparer.OrdinalIgnoreCase);
                var wornList = new List<KeyValuePair<string, string>>();
                // the names of the bubbles a drawing wears apart from the project's
                var wornNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // the kinds each drawing's findings touch
                var pathKinds = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
                // This is set only when the master hash is null and its file is really absent; an
                // unreadable file does not set it.
                bool libMissing = false;
                // the connector row per drawing whose wires differ from the project's style
                var wireRows = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
                // group lines moved off their plant by hand
                var movedRows = new List<KeyValuePair<string, string>>();
                // The fixes offered for moved lines, rebuilt on every pass.
                _tagDeltaFix2.Clear();

                // Every drawing any of the inputs knows, plus every open
                // drawing of the current project.
                {
                    // The project's wire style, falling back to "straight" when prefs cannot be
                    // read. Worn styles are compared to it ordinally, so case matters.
                    string wt = "straight";
                    try { wt = CalloutPlacer.LoadPrefs().WireStyle ?? "straight"; } catch { }
                    // This is the union of every input's drawings. A drawing that appears in
                    // several maps is visited only once.
                    var wk = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (string p in fpByPath.Keys) wk.Add(p);
                    foreach (string p in cobByPath.Keys) wk.Add(p);
                    foreach (string p in wornByPath.Keys) wk.Add(p);
                    foreach (string p in wireByPath.Keys) wk.Add(p);
                    foreach (string p in movedByPath.Keys) wk.Add(p);
                    try
                    {
                        // Open project drawings are added even when no input mentions them, so
                        // that live state alone can flag them.
                        Project proj = Db.GetCurrentProject();
                        if (proj != null)
                            foreach (var pd in Db.GetProjectDrawings(proj.Id))
                            {
                                if (pd == null || string.IsNullOrEmpty(pd.Path)) continue;
                                string dFull;
                                // A path that GetFullPath rejects is looked up as it stands rather
                                // than being dropped.
                                try { dFull = Path.GetFullPath(pd.Path); } catch { dFull = pd.Path; }
                                // wk stores the project's own path and not dFull, so the keys stay
                                // in the same form the input maps use.
                                if (openDocPaths.Contains(dFull)) wk.Add(pd.Path);
                            }
                    }
                    catch { }
                    foreach (string d in wk)
                    {
                        string dFull;
                        // Open documents are matched by full path, while the keys use d. The two
                        // forms are kept apart deliberately.
                        try { dFull = Path.GetFullPath(d); } catch { dFull = d; }
                        bool dIsOpen = openDocPaths.Contains(dFull);
                        try
                        {
                            // An open drawing is judged by the wires it shows
                            // now; the stored styles cover a drawing that is
                            // closed.
                            string wireWear = null;
                            // Live wires win over stored ones. The stored value is used only when
                            // the document cannot be found or reports null.
                            if (dIsOpen)
                            {
                                var odw = OpenDocFor(dFull);
                                if (odw != null) wireWear = CalloutPlacer.WornWireStylesLive(odw);
                            }
                            if (wireWear == null) wireByPath.TryGetValue(d, out wireWear);
                            if (!string.IsNullOrEmpty(wireWear))
                            {
                                int stray = 0; var words = new List<string>();
                                // wireWear is a space-separated list of "style:count" tokens. For
                                // example, "straight:4 arc:2" with wt="straight" gives stray=2 and
                                // words=[arc's word].
                                foreach (string part in wireWear.Split(' '))
                                {
                                    int ci = part.IndexOf(':');
                                    // A token with no colon, or with a colon first, is skipped. So
                                    // are counts that are unparsable or zero.
                                    if (ci <= 0) continue;
                                    string st = part.Substring(0, ci);
                                    int n;
                                    if (int.TryParse(part.Substring(ci + 1), out n) && n > 0 && !string.Equals(st, wt, StringComparison.Ordinal))
                                    { stray += n; words.Add(CalloutPlacer.WireStyleWord(st)); }
                                }
                                // One row is written per drawing, and its third cell names the
                                // project's style and the stray total, e.g. "… · 2 lines".
                                if (stray > 0)
                                    wireRows[d] = new[] { "connector", string.Join(" / ", words.ToArray()),
                                        CalloutPlacer.WireStyleWord(wt) + " · " + stray + " line" + (stray == 1 ? "" : "s") };
                            }
                        }
                        catch (Exception ex) { Fault.Note("SuitePalette.RebuildTagDeltaStrip — wires", ex); }
                        // Group lines moved off their plant by hand: an open
                        // drawing from its live lines, a closed one from the
                        // count stored for it.
                        try
                        {
                            if (dIsOpen)
                            {
                                var odm = OpenDocFor(dFull);
                                if (odm != null)
                                    foreach (var mv in CalloutPlacer.WireMovesLive(odm))
                                    {
                                        // The key carries the tag handle so that each moved line
                                        // has its own row and its own fix entry.
                                        string mk = "tagmove:" + d + "|" + mv.TagHandle;
                                        string pn = string.IsNullOrEmpty(mv.Pname) ? "A group" : mv.Pname;
                                        movedRows.Add(new KeyValuePair<string, string>(mk, pn + " — " + CalloutPlacer.WireMoveSay(mv)));
                                        // The other plant the line now stands
                                        // on, offered as its fix.
                                        string altHandle;
                                        // altWord is null when no other plant is under the line,
                                        // and then no fix is offered.
                                        string altWord = CalloutPlacer.WireMoveAltWord(mv, out altHandle);
                                        if (altWord != null)
                                            _tagDeltaFix2[mk] = new[] { altWord, altHandle, mv.LineGone ? "Redraw" : "Reconnect" };
                                    }
                            }
                            else
                            {
                                int moved;
                                // A closed drawing only has a count, so it gets a single summary
                                // row keyed by path without a handle, and no fix.
                                if (movedByPath.TryGetValue(d, out moved) && moved > 0)
                                    movedRows.Add(new KeyValuePair<string, string>("tagmove:" + d,
                                        "Group line moved off a plant by hand · " + moved + " group" + (moved == 1 ? "" : "s")));
                            }
                        }
                        catch (Exception ex) { Fault.Note("SuitePalette.RebuildTagDeltaStrip — moved lines", ex); }
                        // A drawing that wears a bubble other than the one
                        // chosen for its kind.
                        bool drift = false;
                        {
                            // If the master block is unknown, worn bubbles are not judged, and
                            // drift stays false for this drawing.
                            if (masterBlockName != null && wornByPath.TryGetValue(d, out var worn))
                            {
                                var wornBlocks = new List<string>();
                                foreach (string wc in worn)
                                {
                                    // Only markers whose bubble differs from the one chosen for
                                    // their kind are reported.
                                    if (!LandscapeSuite.Core.BubbleKinds.WornDiffers(wc, chosen)) continue;
                                    LandscapeSuite.Core.BubbleKinds.SplitWorn(wc, out string mbl, out string kwk);
                                    string nm = bubbleBlocks.TryGetValue(mbl, out string hit) ? hit : "an unknown callout block";
                                    if (!wornBlocks.Contains(nm)) wornBlocks.Add(nm);
                                    // An empty kind ("") stands for the default bubble, and it is
                                    // recorded even though no kind word was split out.
                                    if (!pathKinds.TryGetValue(d, out var ks)) pathKinds[d] = ks = new HashSet<string>(StringComparer.Ordinal);
                                    ks.Add(kwk ?? "");
                                }
                                if (wornBlocks.Count > 0)
                                {
                                    wornBlocks.Sort(StringComparer.OrdinalIgnoreCase);
                                    drift = true;
                                    // The names are joined with `", "` here for WornApart, but
                                    // plainly with ", " for wornNames, which goes into row cells.
                                    wornList.Add(new KeyValuePair<string, string>(d, string.Join("\", \"", wornBlocks.ToArray())));
                                    wornNames[d] = string.Join(", ", wornBlocks.ToArray());
                                }
                            }
                        }
                        // A null project settle turns off the whole stale test for every drawing.
                        if (uprightNeutral != null)
                        {
                            string got = null;
                            if (dIsOpen)
                            {
                                Document od = OpenDocFor(dFull);
                                if (od != null) got = CalloutPlacer.PrefsFpFieldsLive(od);
                            }
                            if (got == null && fpByPath.TryGetValue(d, out string fp))
                                got = CalloutPlacer.PrefsFpFieldsOf(fp);
                            // The raw line is kept for the log, since got is replaced by its
                            // neutralised form next.
                            string fpLine = got;
                            got = LandscapeSuite.Core.TagStyleWords.BubblePathNeutral(
                                LandscapeSuite.Core.AuditRules.LandingNeutral(got));
                            if (got != null)
                            {
                                // A line that differs only in how its unit is spelled is not
                                // counted as stale.
                                if (!string.Equals(got, uprightNeutral, StringComparison.Ordinal)
                                    && !IsUnitSpellingOf(got, uprightNeutral))
                                {
                                    // Whether anything besides the bubble block differs.
                                    bool otherFields = !string.Equals(NonBubbleFields(got), NonBubbleFields(uprightNeutral), StringComparison.Ordinal);
                                    // The row is listed as stale only when TagRowsFor says so.
                                    // Either way, the STALE log line below is still written.
                                    if (LandscapeSuite.Core.AuditRules.TagRowsFor(true, otherFields, drift) == LandscapeSuite.Core.AuditRules.TagRows.Stale)
                                    {
                                        staleList.Add(d);
                                        // what the drawing is tagged for
                                        // against what the project is now
                                        staleDetail[d] = PrefsFpDiff(got, uprightNeutral);
                                        // the same two lines, decoded to names
                                        var rows = PrefsFpRows(got, uprightNeutral);
                                        // A drawing that also wears another
                                        // bubble names that bubble in its row,
                                        // adding the row when the lines carry none.
                                        if (drift && wornNames.TryGetValue(d, out string shownWorn))
                                        {
                                            bool had = false;
                                            foreach (string[] w2 in rows)
                                                if (w2[0] == "bubble block") { w2[1] = shownWorn; had = true; }
                                            if (!had)
                                            {
                                                // The split is capped at 4 parts, so any extra
                                                // separators stay inside the bubble field, and field
                                                // 3 holds the project's bubble.
                                                string[] pl1 = uprightNeutral.Split(new[] { '\u001F' }, 4);
                                                rows.Add(new[] { "bubble block", shownWorn, pl1.Length > 3 ? Shown(pl1[3], 3) : "?" });
                                            }
                                        }
                                        // KeepApart is applied after the worn row is added, so
                                        // that row is included too.
                                        LandscapeSuite.Core.TagStyleWords.KeepApart(rows);
                                        staleRows[d] = rows;
                                        if (!pathKinds.TryGetValue(d, out var fkinds)) pathKinds[d] = fkinds = new HashSet<string>(StringComparer.Ordinal);
                                        // Each stale drawing has its kinds merged with any kinds
                                        // its worn markers already recorded.
                                        foreach (string k in LandscapeSuite.Core.TagStyleWords.KindsOf(got, uprightNeutral)) fkinds.Add(k);
                                    }
                                    LandscapeSuite.Annotation.AnnoLog.Line("tagfp STALE · " + Path.GetFileName(d)
                                        + "\n    drawing : " + (fpLine ?? got).Replace('\u001F', '|')
                                        + "\n    project now : " + uprightNeutral.Replace('\u001F', '|')
                                        + "\n    unit    : " + (CountEngine.LinUnit() ?? "?") + (drift ? "  (also wears another bubble)" : ""));
                                }
                            }
                        }
                        Dictionary<string, string> cob;
                        // Only drawings whose cob map holds an entry for the master are compared
                        // against it.
                        if (masterName != null && cobByPath.TryGetValue(d, out cob) && cob.TryGetValue(masterName, out string haveHash))
                        {
                            if (libHash == null)
                            {
                                // No hash to compare against: only a master
                                // file that is really gone is reported.
                                if (!string.IsNullOrEmpty(masterPath) && !File.Exists(masterPath)) libMissing = true;
                            }
                            else if (!string.Equals(haveHash, libHash, StringComparison.OrdinalIgnoreCase))
                            {
                                // The first drift for a drawing goes in here. Per-kind drift below
                                // adds a drawing only if it is not already present.
                                checkedLine.Add(new KeyValuePair<string, string>(d, haveHash));
                                AddName(staleOrder, d, masterKind);
                            }
                        }
                        // Each kind's own bubble is judged against its own
                        // source, per drawing.
                        foreach (CalloutBlock blk in chosenDefs)
                            if (cobByPath.TryGetValue(d, out var kindCob) && kindCob.TryGetValue(blk.Id, out string have))
                            {
                                string bErr;
                                string bHash = CalloutPlacer.LibraryCalloutHashOf(blk, out bErr);
                                // a source that cannot be read is not drift
                                if (bHash != null
                                    && !string.Equals(have, bHash, StringComparison.OrdinalIgnoreCase))
                                {
                                    // A drawing appears once in checkedLine, with the first
                                    // differing hash found, while staleOrder gathers every
                                    // differing bubble name.
                                    if (!checkedLine.Exists(x => string.Equals(x.Key, d, StringComparison.OrdinalIgnoreCase)))
                                        checkedLine.Add(new KeyValuePair<string, string>(d, have));
                                    AddName(staleOrder, d, blk.Name);
                                }
                            }
                    }
                }

                // The rows are sorted by path so the strip and the log keep a steady order from
                // pass to pass.
                checkedLine.Sort((a, b) => string.Compare(a.Key, b.Key, StringComparison.OrdinalIgnoreCase));
                // Connector rows are added after the settle rows, so a drawing that is also stale
                // ends with its connector row.
                foreach (var wr in wireRows)
                {
                    // A drawing whose connectors differ is listed as stale
                    // with a connector row; one that only wore another
                    // bubble leads with that bubble's row.
                    if (!staleRows.TryGetValue(wr.Key, out var rows) || rows == null) { rows = new List<string[]>(); staleRows[wr.Key] = rows; if (wornNames.TryGetValue(wr.Key, out string sd)) { string[] pl = LandscapeSuite.Core.TagStyleWords.WornApart(sd, masterKind ?? "?"); rows.Add(new[] { "bubble block", pl[0], pl[1] }); } }
                    rows.Add(wr.Value);
                    if (!staleList.Contains(wr.Key)) staleList.Add(wr.Key);
                }
                // The sort comes after the wire merge, so that drawings added there are sorted as
                // well.
                staleList.Sort(StringComparer.OrdinalIgnoreCase);
                wornList.Sort((a, b) => string.Compare(a.Key, b.Key, StringComparison.OrdinalIgnoreCase));

                // The log receives only drift and stale. Worn, moved-line and code rows are never
                // logged here.
                LogTagDeltaVerdicts(checkedLine, staleList, libMissing, masterPath);

                // Project-wide tag health: bubble drift, the library-missing
                // state, worn bubbles, moved lines, stale drawings and code
                // findings feed ONE keyed list.
                _tagDeltaHealth.Clear();
                // Kinds and drawers are both keyed by row key, so they have to be rebuilt in step
                // with the health list.
                _tagDeltaKinds.Clear();
                foreach (var p in checkedLine)
                {
                    List<string> bubbleNames;
                    // A drawing with no staleOrder entry falls back to the master's kind as its
                    // name.
                    bool many = staleOrder.TryGetValue(p.Key, out bubbleNames) && bubbleNames.Count > 1;
                    string what = bubbleNames != null && bubbleNames.Count > 0 ? string.Join("\", \"", bubbleNames.ToArray()) : masterKind;
                    _tagDeltaHealth.Add(new KeyValuePair<string, string>("tagcob:drift:" + p.Key, "Its imported callout " + (many ? "bubbles \"" + what + "\" differ" : "bubble \"" + what + "\" differs") + " from the library master"));
                }
                if (libMissing)
                    _tagDeltaHealth.Add(new KeyValuePair<string, string>("tagcob:libmissing", "callout library master missing at " + masterPath + " — bubble drift cannot be judged; restore the file or re-add the block"));
                // A drawing that is stale already shows its worn bubble inside the stale drawer,
                // so it does not get a separate worn row.
                var staleSet = new HashSet<string>(staleList, StringComparer.OrdinalIgnoreCase);
                foreach (var wp in wornList)
                {
                    if (!staleSet.Contains(wp.Key))
                    {
                        string[] pl = LandscapeSuite.Core.TagStyleWords.WornApart(wp.Value, masterKind);
                        string wornKey = "tagcob:worn:" + wp.Key;
                        _tagDeltaHealth.Add(new KeyValuePair<string,string>(wornKey, "Tags built with \"" + pl[0] + "\", not the current \"" + pl[1] + "\""));
                        if (pathKinds.TryGetValue(wp.Key, out var kwd)) _tagDeltaKinds[wornKey] = kwd;
                    }
                }
                foreach (var mr in movedRows)
                {
                    _tagDeltaHealth.Add(new KeyValuePair<string, string>(mr.Key, mr.Value));
                }
                // One report drawer per stale drawing.
                _tagDeltaDetail.Clear();
                // A stale drawing with no detail rows still gets a health row, just without a
                // drawer.
                foreach (string d in staleList)
                {
                    string sk = "tagcob:stale:" + d;
                    _tagDeltaHealth.Add(new KeyValuePair<string,string>(sk, "Tag style is stale"));
                    if (pathKinds.TryGetValue(d, out var kds) && kds.Count > 0) _tagDeltaKinds[sk] = kds;
                    if (staleRows.TryGetValue(d, out var sr) && sr != null && sr.Count > 0) _tagDeltaDetail[sk] = sr;
                }

                // A one-item code finding the Styles bar already lists as a
                // code conflict is not repeated here.
                var conflictDefs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Only conflicts of kind "code" that have a def name are used to suppress
                // findings.
                foreach (StyleConflict sc in _conflicts)
                    if (sc != null && sc.Kind == "code" && !string.IsNullOrEmpty(sc.DefName)) conflictDefs.Add(sc.DefName);
                if (codeFindings != null)
                    foreach (var c in codeFindings)
                    {
                        // Only one-item ("c1") findings are suppressed. Other classes are always
                        // listed.
                        if (c.Class == "c1" && c.Item != null && conflictDefs.Contains(c.Item))
                            continue;
                        // The key includes the seen code, so one item can carry several code rows.
                        _tagDeltaHealth.Add(new KeyValuePair<string, string>("tagcode:" + c.Item + "|" + c.Seen,
                            c.Class == "c1" ? c.Item + TagAuditSuffix(c.Variant) + " — one item, " + c.Seen
                            : "code \"" + c.Seen + "\" is worn by " + c.Item));
                    }
            }
            catch (Exception ex) { Fault.Note("SuitePalette.RebuildTagDeltaStrip", ex); }
        }

        private static bool IsUnitSpellingOf(string got, string want) =>
            LandscapeSuite.Core.AuditRules.IsUnitSpellingOf(got, want);

        // The open Document for a full path, if any.
        private static Document OpenDocFor(string full)
        {
            if (string.IsNullOrEmpty(full)) return null;
            try
            {
                // Names are compared after DrawingPath.Saved, and the comparison ignores case, so
                // one path matches the same document whatever its case.
                foreach (Document d in Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager)
                {
                    if (d == null || string.IsNullOrEmpty(d.Name)) continue;
                    string fp = LandscapeSuite.Core.DrawingPath.Saved(d.Name);
                    if (fp != null && string.Equals(fp, full, StringComparison.OrdinalIgnoreCase)) return d;
                }
            }
            catch { }
            return null;
        }

        // The field-by-field difference, one "prop: theirs  →  the
        // project's" line per row.
        private static string PrefsFpDiff(string got, string want)
        {
            var lines = new List<string>();
            foreach (var r in PrefsFpRows(got, want))
                lines.Add(r[0] + ": " + r[1] + "  →  " + r[2]);
            return string.Join("\n", lines.ToArray());
        }

        // The same settles, decoded into rows: "what this drawing is tagged
        // for" vs "the project now", the bubble block decoded by NAME.
        internal static List<string[]> PrefsFpRows(string got, string want) =>
            LandscapeSuite.Core.TagStyleWords.Rows(got, want, CalloutNameOf);

        // The callout block's name for its id, if it is still in the
        // library catalogue.
        private static string CalloutNameOf(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            try
            {
                foreach (var b in Db.TagBubbles())
                    if (b != null && string.Equals(b.Id, id, StringComparison.Ordinal)) return b.Name;
            }
            catch { }
            return null;
        }

        // One settle field in words.
        private static string Shown(string raw, int field)
        {
            // Field 3 is the bubble block, named through the catalogue.
            if (field == 3)
            {
                string bk = LandscapeSuite.Core.BubbleKinds.IdentOf(raw ?? "", "");
                return LandscapeSuite.Core.TagStyleWords.Say(bk, CalloutNameOf);
            }
            return LandscapeSuite.Core.TagStyleWords.Field(raw, field);
        }

        // A settle without its bubble field: the first three fields only.
        private static string NonBubbleFields(string joined)
        {
            if (string.IsNullOrEmpty(joined)) return "";
            string[] pl = joined.Split(new[] { '\u001F' }, 4);
            // Anything with fewer than four fields is returned whole, so a short settle compares
            // as it is.
            return pl.Length >= 4 ? pl[0] + "\u001F" + pl[1] + "\u001F" + pl[2] : joined;
        }

        private static void AddName(Dictionary<string, List<string>> m, string path, string name)
        {
            if (string.IsNullOrEmpty(name)) return;
            List<string> l;
            // A null path is stored under "", which keeps the dictionary from throwing on a null
            // key.
            if (!m.TryGetValue(path ?? "", out l)) m[path ?? ""] = l = new List<string>();
            if (!l.Contains(name)) l.Add(name);
        }


        // Verdict log (transition-based): a line is written only when a
        // key's verdict differs from the last one logged, and "clear" when
        // a key is gone.
        private void LogTagDeltaVerdicts(List<KeyValuePair<string, string>> drift,
                                         List<string> stale,
                                         bool libMissing,
                                         string libPath)
        {
            try
            {
                var cur = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // A drawing with drift and also stale gets a single combined verdict: "differs ·
                // styled with older…".
                foreach (var d in drift) cur[d.Key] = "callout block differs from the library";
                foreach (var s in stale)
                {
                    string prev;
                    cur[s] = cur.TryGetValue(s, out prev) ? prev + " · styled with older tag preferences" : "styled with older tag preferences";
                }
                // A missing library with no known path is never logged.
                if (libMissing && !string.IsNullOrEmpty(libPath)) cur["library"] = "library master missing at " + libPath;
                foreach (var kv in cur)
                {
                    string prev;
                    _tagDeltaLast.TryGetValue(kv.Key, out prev);
                    // A key that was never logged has prev null, so its first verdict is always
                    // written.
                    if (!string.Equals(prev, kv.Value, StringComparison.Ordinal))
                        AnnoLog.Line("tag Δ · " + TagDeltaName(kv.Key) + " — " + kv.Value);
                }
                var gone = new List<string>();
                foreach (var kv in _tagDeltaLast) if (!cur.ContainsKey(kv.Key)) gone.Add(kv.Key);
                foreach (string k in gone)
                    AnnoLog.Line("tag Δ · " + TagDeltaName(k) + " — clear");
                // The last state is replaced wholesale, so a key that goes away is reported
                // "clear" only once.
                _tagDeltaLast.Clear();
                foreach (var kv in cur) _tagDeltaLast[kv.Key] = kv.Value;
            }
            catch { }
        }


        private static string TagDeltaName(string key)
        {
            // The library-missing row is keyed "library", not by a file.
            if (string.Equals(key, "library", StringComparison.Ordinal)) return "library";
            // The key is normally a path, and only its file name is printed; if it cannot be
            // parsed, the raw key is printed.
            try { return Path.GetFileName(key); } catch { return key; }
        }


        private static string TagAuditSuffix(string words) => string.IsNullOrEmpty(words) ? "" : "  [" + words + "]";

        // Is this hatch card placed as plants? Its draw choice is read from
        // the card ONCE and written into r; the plants symbol it names is
        // handed back in sym (null when none fits, which makes it generic).
        private bool HatchAsPlants(BlockDef def,
                                   LandscapeSuite.Core.Placing.PlacingType r,
                                   ref CategorySymbol sym)
        {
            // IsHatch and DrawAs are written to r before any early return, so a caller sees both
            // even when the result is false.
            r.IsHatch = true;
            Dictionary<string, string> pl = null;
            try { pl = Db.ItemProps(def.Id); }
            catch (Exception ex) { Fault.Note("SuitePalette.HatchAsPlants — the card was not read", ex); }
            // When the card cannot be read, pl stays null and DrawAs.Of is handed null.
            r.DrawAs = LandscapeSuite.Core.Placing.DrawAs.Of((IDictionary<string, string>)pl);
            // Unless _resolvePlants is set, a card that does not say "plants" stops here, leaving
            // sym untouched and r.Generic unset.
            if (r.DrawAs != "plants" && !_resolvePlants) return false;
            string name = LandscapeSuite.Core.Placing.DrawAs.PlantsSymbol(pl);
            CategorySymbol s = null;
            if (name != null)
                try { s = Db.GetCategorySymbol(name); }
                catch (Exception ex) { Fault.Note("SuitePalette.HatchAsPlants — the plants symbol", ex); }
            // A hatch or linear symbol cannot stand in for a plant.
            if (s != null && (s.IsHatch || s.IsLinear)) s = null;
            // sym is always overwritten here, and with null when no symbol fits.
            sym = s;
            r.Generic = s == null;
            return true;
        }

        // Does the card's draw choice say "plants"? A card that cannot be
        // read does not.
        private static bool DrawAsSaysPlants(BlockDef def)
        {
            try { return LandscapeSuite.Core.Placing.DrawAs.Of(def.Id) == "plants"; }
            catch (Exception ex) { Fault.Note("SuitePalette.DrawAsSaysPlants — the card was not read", ex); return false; }
        }

        // A card is a hatch plant by the symbol it wears; a card that wears
        // none is one when it carries a base hatch.
        internal static bool IsHatchPlant(BlockDef def, CategorySymbol worn)
        {
            // A worn symbol decides the matter on its own, and the base hatch is looked at only
            // when the card wears no symbol.
            if (worn != null) return worn.IsHatch;
            return def != null && HasBaseHatch(def);
        }

        // The card's placing door as the picker names it: "block" unless
        // it is a hatch plant or sits on the Bed shelf, and then "hatch"
        // unless its draw choice says plants.
        internal static string PickerKind(BlockDef def, IList<Category> cats)
        {
            if (def == null) return null;
            CategorySymbol worn = null;
            if (!string.IsNullOrEmpty(def.SymbolId))
                try { worn = Db.GetCategorySymbol(def.SymbolId); }
                catch (Exception ex) { Fault.Note("SuitePalette.PickerKind — the symbol worn", ex); }
            // A worn symbol that is not a hatch makes the card a block no matter what its shelf or
            // draw choice is.
            if (worn != null && !worn.IsHatch) return "block";
            if (!IsHatchPlant(def, worn) && !OnBedShelf(def, cats)) return "block";
            // A hatch plant, or a card on the Bed shelf, goes to the "hatch" door unless its draw
            // choice reads "plants".
            if (!DrawAsSaysPlants(def)) return "hatch";
            return "block";
        }
    }
}
