using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using LandscapeSuite.Core;
using LandscapeSuite.Data;
using LandscapeSuite.Drawing;
using AcColor = Autodesk.AutoCAD.Colors.Color;

namespace LandscapeSuite.UI
{
    public partial class SuitePalette
    {
        // One row per hard-surface variant whose settings break a variant rule.
        private List<Problem> VariantRuleFindings()
        {
            List<Problem> o = new List<Problem>();
            Dictionary<string, List<string>> live = Db.GetDeclaredVariantsAll();   // the whole drawing, not one unit's lens
            // With no declared variants there is nothing to check, so the bill and the categories
            // are never read.
            if (live.Count == 0) return o;
            // Parse each pattern's direction once (Db.GetLayingPatterns).
            List<LandscapeSuite.Core.PatternFact> pats = new List<LandscapeSuite.Core.PatternFact>();
            foreach (LayingPattern p in Db.GetLayingPatterns())
                pats.Add(new LandscapeSuite.Core.PatternFact(p.Name, p.Bond, p.BondAngle));
            List<Category> flat = null; List<CountRow> bill = null;
            foreach (KeyValuePair<string, List<string>> kv in live)
            {
                BlockDef d = DefById(kv.Key);
                // A variant whose block id matches no def is skipped without a row.
                if (d == null) continue;
                // The categories load only after a def is found, so a drawing whose keys match no
                // def never reads them.
                if (flat == null) flat = Db.GetCategoriesFlat();
                if (Domain.Of(d, flat) != "hard") continue;
                foreach (string vk in kv.Value)
                {
                    // Empty variant keys are skipped. The base block is not checked as a variant.
                    if (string.IsNullOrEmpty(vk)) continue;
                    string pat, col, stem, family; CountEngine.SplitVariantKey(vk, out pat, out col, out stem, out family);
                    string code = VariantCode.Of(d, vk);                   // M / M2 / M3 — the same letter the editor shows
                    List<VariantRule> rules = VariantRules.ForHealth(pat, stem, pats, code);
                    if (rules.Count == 0) continue;
                    // A bad rule ranks the row 1. Otherwise it ranks 3.
                    bool bad = rules.Exists(r => r.Tone == "bad");
                    // The headline takes the first bad rule. When no rule is bad, it takes the
                    // first rule, which always exists because an empty list was skipped above.
                    VariantRule worst = rules.Find(r => r.Tone == "bad") ?? rules[0];
                    // The bill is read once, on first need. If it fails or returns null, it
                    // becomes an empty list, every variant then reads as "Not placed yet." and the
                    // scan still goes on.
                    if (bill == null) { try { bill = JobCount.BillRows() ?? new List<CountRow>(); } catch { bill = new List<CountRow>(); } }
                    double placed; string unit; bool unread; PlacedOfVariant(bill, d, vk, out placed, out unit, out unread);
                    string subjVk = string.Join(" · ", new[] { pat, stem, family, col }.Where(s => !string.IsNullOrEmpty(s)));
                    o.Add(new Problem
                    {
                        Producer = "Δ", Key = DeltaKey(d.Id, "vrule", vk), Family = "setup", ItemId = d.Id, VariantKey = vk, Kind = "vrule",
                        DataOnly = true, Sev = Severity.Decide, BlocksIssue = false, Rank = bad ? 1 : 3,
                        Subject = d.Name + " " + code,
                        What = worst.Short ?? worst.Line,
                        Text = d.Name + " " + code + " (" + subjVk + ") — " + string.Join(" ", rules.Select(r => r.Line).ToArray()),
                        Consequence = (placed > 0 ? "Placed: " + (unread ? "—" : VariantRules.N(placed)) + " " + unit + ". " : "Not placed yet. ")
                            + (bad ? "It draws as its hatch; only Lay at True Size is refused until it is fixed. " : "")
                            + "Fix it once — every area follows.",
                        Fix = "Edit Variant"
                    });
                }
            }
            return o;
        }
        // Placed blocks with no tag, per drawing. Rows whose domain the drawing's kind does not take
        // are held back and spoken as notes instead.
        private List<Problem> UntaggedFindings(Dictionary<string, DrawingScanInfo> scans, HashSet<string> unitPaths)
        {
            List<Problem> o = new List<Problem>();
            // The notes are cleared first, so an early return on an empty tally still leaves no
            // notes from an earlier scan.
            _untaggedOff.Clear(); _untaggedNotes.Clear();
            if (_tagMissing.Count == 0) return o;
            KindLens lens = NewKindLens();
            Dictionary<string, List<Problem>> offParts = new Dictionary<string, List<Problem>>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, Dictionary<string, int>> offBy = new Dictionary<string, Dictionary<string, int>>(StringComparer.OrdinalIgnoreCase);
            List<BlockDef> defs = CountBlocks();
            // Ids match ordinally: ids differing only by case stay distinct.
            Dictionary<string, BlockDef> byId = new Dictionary<string, BlockDef>(StringComparer.Ordinal);
            Dictionary<string, BlockDef> byName = new Dictionary<string, BlockDef>(StringComparer.OrdinalIgnoreCase);
            foreach (BlockDef db in defs) { if (db == null) continue; if (db.Id != null && !byId.ContainsKey(db.Id)) byId[db.Id] = db; if (db.Name != null && !byName.ContainsKey(db.Name)) byName[db.Name] = db; }
            object codeCtx = null;
            try { codeCtx = CalloutPlacer.LoadCodeCtx(); } catch { }
            foreach (KeyValuePair<string, Dictionary<string, int[]>> dk in _tagMissing)
            {
                string path = dk.Key;
                if (string.IsNullOrEmpty(path)) continue;
                string kind = lens.KindOf(path);
                Dictionary<string, int[]> shape;
                _tagMissingShape.TryGetValue(path, out shape);
                foreach (KeyValuePair<string, int[]> kv in dk.Value)
                {
                    // The tally array holds the untagged count at [0] and the placed count at [1].
                    int candidates = kv.Value[0], placed = kv.Value[1];
                    Func<string, string, int> bump = TestSeam.MissingTagBump;
                    // TestSeam.MissingTagBump is non-null only when a test sets it. It adjusts the
                    // untagged count per drawing.
                    if (bump != null) candidates += bump.Invoke(path, ActiveDocPath());
                    // A count that ends at zero or below makes no row.
                    if (candidates <= 0) continue;
                    string head; int sep0 = (kv.Key ?? "").IndexOf('\u0001'); string varKey;
                    if (sep0 >= 0) { head = kv.Key.Substring(0, sep0); varKey = kv.Key.Substring(sep0); } else { head = kv.Key ?? ""; varKey = ""; }
                    BlockDef def = CountEngine.DefForKeyHead(head, byId, byName);
                    if (def == null) continue;
                    string code = null;
                    // A failed code lookup only drops the code from the subject. The row is still
                    // made.
                    try { if (codeCtx != null) code = CalloutPlacer.ResolveJobCode(codeCtx, def.Id, CountEngine.VariantSlug(varKey)); } catch { }
                    string subj = def.Name + (string.IsNullOrEmpty(code) ? "" : " " + code);
                    string what = candidates.ToString() + " of " + placed.ToString() + " placed " + (candidates == 1 ? "has" : "have") + " no tag";
                    Dictionary<string, int> perOne = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                    perOne[path] = candidates;
                    Problem it = new Problem { Producer = "Δ", Key = "untagged:" + path + "|" + def.Id + (varKey.Length > 0 ? "|" + CountEngine.VariantSlug(varKey) : ""), Family = "untagged", Kind = "untagged", ItemId = def.Id, VariantKey = varKey, Path = path, Sev = Severity.Decide, Rank = 10 + DeltaFamily.Rank("untagged"), Icon = DeltaFamily.Glyph("untagged"), FixWord = "Tag Them", Subject = subj, What = what, Text = subj + " — " + what,
                        Drawings = LegsFor(perOne, scans, unitPaths, "untagged", def, null, (n, open) => open
                            ? "Tag Them opens Tag All on these " + n.ToString() + " — the preview first, then you place them; one undo. Show lights them."
                            : "Open & Fix opens it and starts Tag All on these " + n.ToString() + ".") };
                    if (kind != null)
                    {
                        string declaredDomain = lens.DomainOf(kv.Key);
                        if (!LandscapeSuite.Core.TagKind.Takes(kind, declaredDomain, true))
                        {
                            List<Problem> byPath; if (!offParts.TryGetValue(path, out byPath)) { byPath = new List<Problem>(); offParts[path] = byPath; }
                            byPath.Add(it);
                            Dictionary<string, int> kinds; if (!offBy.TryGetValue(path, out kinds)) { kinds = new Dictionary<string, int>(StringComparer.Ordinal); offBy[path] = kinds; }
                            int[] from = null; if (shape != null) shape.TryGetValue(kv.Key, out from);
                            // The per-domain shape counts feed TagKind.OffLine. Rows without a
                            // stored shape pass a null from.
                            AddOffShapes(kinds, declaredDomain, candidates, from);
                            continue;                                              // held back from Things to Fix; UntaggedNotes makes the reason speak
                        }
                    }
                    o.Add(it);
                }
            }
            UntaggedNotes(offParts, offBy);
            return FoldUntagged(o, scans, unitPaths);
        }
        // One drawing's missing tags, in small type under Still to Check. The pills keep saying the
        // count, and the note does not repeat it — it names the blocks and says what Show still does.
        private void UntaggedNotes(Dictionary<string, List<Problem>> offParts, Dictionary<string, Dictionary<string, int>> offBy)
        {
            foreach (KeyValuePair<string, List<Problem>> kv in offParts)
            {
                string path = kv.Key;
                Dictionary<string, int> kinds;
                if (!offBy.TryGetValue(path, out kinds)) continue;
                string words = TagKind.OffLine(kinds);
                if (words == null) continue;
                string key = "untaggedoff:" + path;
                _untaggedOff[key] = new Problem { Producer = "Δ", Key = key, Kind = "untagged", Path = path, Sev = Severity.Know, Subject = "Not This Drawing's", What = words, Text = words, Parts = kv.Value };
                _untaggedNotes.Add(new HealthNote { Path = path, Text = words, Word = "Show", Door = "dshow:" + key + "|" + path, Tip = "Lights them where they stand — nothing is tagged or changed. Esc clears." });
            }
        }
        // The held-back drawings as health notes, handed out as a copy.
        internal List<HealthNote> UntaggedNotesNow()
        {
            return new List<HealthNote>(_untaggedNotes);
        }
        // One Untagged row per drawing. A lone finding keeps its own row; two or more fold under one
        // shared header, with one line per item.
        private List<Problem> FoldUntagged(List<Problem> rows, Dictionary<string, DrawingScanInfo> scans, HashSet<string> unitPaths)
        {
            // Mute keys compare ordinally, so a mute only silences a row whose key matches it
            // exactly, case included.
            HashSet<string> muted = new HashSet<string>(StringComparer.Ordinal);
            // If the silenced list cannot be read, nothing is muted and every row shows.
            try { foreach (MuteEntry mt in ParseMutes()) { if (mt != null && !string.IsNullOrEmpty(mt.Key)) muted.Add(mt.Key); } }
            catch (Exception ex) { Fault.Note("SuitePalette.FoldUntagged — the silenced list was not read", ex); }
            List<Problem> o = new List<Problem>();
            // Silenced rows leave the grouping before it counts.
            foreach (var g in rows.Where(r => !muted.Contains(r.Key)).GroupBy(r => r.Path ?? "", StringComparer.OrdinalIgnoreCase))
            {
                // Items are ordered by most missed first, then by subject, so the header's lines
                // read in a stable order.
                List<Problem> parts = g.OrderByDescending(MissedOf).ThenBy(r => r.Subject ?? "", StringComparer.OrdinalIgnoreCase).ToList();
                if (parts.Count == 1) { o.Add(parts[0]); continue; }
                string path = g.Key;
                // The total comes from the drawing legs, not from the What text. It therefore
                // follows whatever LegsFor counted.
                int total = parts.Sum(MissedOf);
                Dictionary<string, int> one = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                one[path] = total;
                string what = total.ToString() + " placed " + (total == 1 ? "has" : "have") + " no tag" + " · " + parts.Count.ToString() + " items";
                // The folded row's key has no item id. Each line's doors below carry the item's
                // own key instead.
                Problem row = new Problem { Producer = "Δ", Key = "untagged:" + path, Family = "untagged", Kind = "untagged", Path = path, Sev = Severity.Decide, Rank = 10 + DeltaFamily.Rank("untagged"), Icon = DeltaFamily.Glyph("untagged"), FixWord = "Tag Them", Subject = "Missing Tags", What = what, Text = "Missing Tags — " + what, Parts = parts, Lines = new List<ProblemLine>(),
                    Drawings = LegsFor(one, scans, unitPaths, "untagged", null, null, (n, open) => open
                        ? "Tag Them tags all " + n.ToString() + " in one run (" + parts.Count.ToString() + " items) — placed at once, one undo. Show lights them; each line below is one item."
                        : "Open & Fix opens it and tags all " + n.ToString() + ".") };
                // Per-line act + door: each line acts on its own item only.
                foreach (Problem p in parts) { int missed = MissedOf(p); row.Lines.Add(new ProblemLine { Text = p.Subject, Detail = p.What, Word = "Tag Them", Door = "dfix:" + p.Key + "|" + path, Tip = "Tags only these " + missed.ToString() + "; one undo.",
                    Word2 = "Show", Door2 = "dshow:" + p.Key + "|" + path, Tip2 = "Lights these " + missed.ToString() + " where they stand.",
                    Word3 = "Leave Untagged", Door3 = "untagmute:" + p.Key + "|" + p.Subject + " — " + p.What, Tip3 = "This item stays untagged in this drawing; it comes back in Silenced if you change your mind." }); }
                o.Add(row);
            }
            return o;
        }
        // The missed count a folded row (or one of its parts) stands for: the sum of its drawing legs.
        private static int MissedOf(Problem p)
        {
            // A row with no legs counts as zero, and it still sorts and sums without error.
            if (p == null || p.Drawings == null) return 0;
            int n = 0;
            foreach (DeltaLeg leg in p.Drawings) { if (leg != null) n += leg.Count; }
            return n;
        }
        // What one variant has placed on the bill, with its unit word — none when the units are mixed.
        private static void PlacedOfVariant(List<CountRow> rows, BlockDef def, string vk, out double qty, out string unit, out bool unread)
        {
            double a = 0, l = 0, n = 0; bool ta = false, tl = false, tn = false;
            unread = false;
            foreach (CountRow r in rows ?? new List<CountRow>())
            {
                if (r == null || !r.Registered || !CountEngine.RowIs(r, def)) continue;
                if (!string.Equals(CountEngine.VariantKey(r.Variant) ?? "", vk ?? "", StringComparison.Ordinal)) continue;
                // When any matching row with an area or length is hidden by the bill's units, the
                // whole result is flagged unread. The Consequence line then shows "—" instead of a
                // number.
                if ((r.AreaM2 > 0 || r.LengthM > 0) && !BillUnits.Shows(r)) unread = true;   // a hidden amount is reported as unread, never as 0
                if (r.AreaM2 > 0) { a += BillUnits.Area(r.AreaM2); ta = true; }
                else if (r.LengthM > 0) { l += BillUnits.Len(r.LengthM); tl = true; }
                else { n += r.Qty; tn = true; }
            }
            // Area, length and count are added into one number, so the sum only means a single
            // amount when one unit is in play.
            qty = a + l + n;
            int nu = (ta ? 1 : 0) + (tl ? 1 : 0) + (tn ? 1 : 0);
            // An empty unit means the rows mixed units. For example, 12 m² of area plus 4 counted
            // pieces sums to 16 with no unit word, so the number is only a rough count.
            unit = nu > 1 ? "" : ta ? BillUnits.AreaWord() : tl ? BillUnits.LenWord() : BillUnits.CountWord();
        }
        private LandscapeSuite.Data.BlockDef DefById(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            // Ids match with case, unlike the key compares elsewhere. If reading the blocks fails,
            // this returns null and the caller skips the id.
            try { foreach (LandscapeSuite.Data.BlockDef d in CountBlocks()) { if (d != null && string.Equals(d.Id, id, StringComparison.Ordinal)) return d; } }
            catch (Exception ex) { Fault.Note("DefById — the project's copies were not read", ex); }
            return null;
        }
        // The drawings' file names as a short phrase: one, two, or the first and how many more.
        private static string FilesOf(Dictionary<string, int> perPath)
        {
            List<string> names = new List<string>();
            // A path that Path.GetFileName rejects is shown whole instead of being dropped.
            foreach (string p in perPath.Keys) { if (!string.IsNullOrEmpty(p)) { try { names.Add(Path.GetFileName(p)); } catch { names.Add(p); } } }
            names.Sort(StringComparer.OrdinalIgnoreCase);
            if (names.Count == 0) return "this project's drawings";
            if (names.Count == 1) return names[0];
            if (names.Count == 2) return names[0] + " and " + names[1];
            // Three or more names give the first in sorted order plus the rest as a number. For
            // example, "A.dwg and 2 more".
            return names[0] + " and " + (names.Count - 1).ToString() + " more";
        }
        // The variant's paint, in the words the Prints As line uses, so a row reads the way the
        // variant's own line does rather than a raw hatch colour index.
        private static string PrintsAsWords(string blockId, string vk)
        {
            // When the words cannot be read, the row still gets a neutral phrase instead of
            // failing.
            try { return LandscapeSuite.Core.PrintsAs.Line(LandscapeSuite.Core.PrintsAsRead.Colours(blockId, vk), Db.GetVariantPrintsAs(blockId, vk ?? "")); }
            catch (Exception ex) { Fault.Note("SuitePalette — the Prints As words were not read", ex); return "as set on the variant"; }
        }
        // A variant's patch words — pattern, colour, stem, family — for a bill row that needs to say
        // which one without the variant list open. Empty when the key carries none of it.
        private static string VariantWords(string vk)
        {
            string pat, col, stem, fam; CountEngine.SplitVariantKey(vk ?? "", out pat, out col, out stem, out fam);
            List<string> parts = new List<string>();
            if (!string.IsNullOrEmpty(pat)) parts.Add(pat);
            if (!string.IsNullOrEmpty(col)) parts.Add(col);
            if (!string.IsNullOrEmpty(stem)) parts.Add(stem);
            if (!string.IsNullOrEmpty(fam)) parts.Add(fam);
            return string.Join(" · ", parts.ToArray());
        }
        // Every observed style of a def, measured or not, grouped by variant, kind and observed value.
        private List<StyleConflict> AllStylesFor(LandscapeSuite.Data.BlockDef def)
        {
            List<StyleConflict> outList = new List<StyleConflict>();
            try
            {
                string defKey = LandscapeSuite.Core.CountEngine.KeyOf(def);
                foreach (LandscapeSuite.Data.DrawingStyleRow r in DeltaStyleRows())
                {
                    if (r.Kind != "sym" && r.Kind != "h1" && r.Kind != "h2") continue;
                    string iki = r.ItemKey ?? "";
                    int sep = iki.IndexOf('\u0001');
                    string head = sep < 0 ? iki : iki.Substring(0, sep);
                    if (!string.Equals(LandscapeSuite.Core.CountEngine.KeyForStoredName(head), defKey, StringComparison.OrdinalIgnoreCase)) continue;
                    // As in UntaggedFindings, the variant key keeps its leading separator, so that
                    // it matches keys built the same way elsewhere.
                    string vk = sep < 0 ? "" : iki.Substring(sep);
                    string file = Path.GetFileName(r.Path ?? "");
                    StyleConflict c = null;
                    // Grouping is a linear search over the groups found so far. A group is one
                    // variant, kind and exact observed value, so values that HatchStyleEquals
                    // would call equal still stay separate.
                    foreach (StyleConflict x in outList) { if (x.VariantKey == vk && x.Kind == r.Kind && x.Observed == r.Value) { c = x; break; } }
                    if (c == null) { c = new StyleConflict { DefId = def.Id, DefName = def.Name, VariantKey = vk, Kind = r.Kind, Observed = r.Value }; outList.Add(c); }
                    c.N += r.N;
                    int v0; c.PerFile.TryGetValue(file, out v0); c.PerFile[file] = v0 + r.N;
                    int v1; c.PerPath.TryGetValue(r.Path ?? "", out v1); c.PerPath[r.Path ?? ""] = v1 + r.N;
                }
            }
            catch { }
            return outList;
        }
        // A bill row's Δ mark: opens the health view for that row's block.
        private void SchedRowDelta_Click(object sender, MouseButtonEventArgs e)
        {
            try
            {
                FrameworkElement src = sender as FrameworkElement;
                SchedRowVM vm = src != null ? src.DataContext as SchedRowVM : null;
                if (vm == null || vm.Row == null) return;
                ScheduleBuilder.Cell kc; string k = vm.Row.TryGetValue("__block", out kc) && kc != null ? (kc.Text ?? "") : "";
                if (k.Length == 0) return;
                BlockDef def = null;
                foreach (BlockDef b in CountBlocks())
                {
                    if (!string.Equals(CountEngine.KeyOf(b), k, StringComparison.OrdinalIgnoreCase)) continue;
                    def = b; break;
                }
                if (def == null) return;
                // The click is marked handled only once a def is found. An unmatched mark lets the
                // row's own click go ahead.
                e.Handled = true;                                      // the row's own click yields to the mark
                ShowHealthFor(DeltaKeyFor(def.Id));
            }
            catch (Exception ex) { Log("Δ › " + ex.Message); }
        }
        // The inputs that make the Δ layer itself worth repainting, as one signature: both delta
        // maps in key order and each conflict's notice flag.
        private string DeltaSig()
        {
            try
            {
                List<string> ks = new List<string>(_deltaMap.Keys);
                ks.Sort(StringComparer.Ordinal);
                StringBuilder sb = new StringBuilder();
                foreach (string k in ks) sb.Append(k).Append('=').Append(_deltaMap[k]).Append(';');
                sb.Append('|');
                List<string> cks = new List<string>(_deltaCodeMap.Keys);
                cks.Sort(StringComparer.Ordinal);
                foreach (string k in cks) sb.Append(k).Append('=').Append(_deltaCodeMap[k]).Append(';');
                sb.Append('#');
                // Each conflict adds only its notice flag, one letter per conflict in list order.
                // A change to a conflict's other fields, or a reorder of flags, changes the
                // signature only through these letters.
                foreach (StyleConflict c in _conflicts) sb.Append(c.Notice ? 'n' : 'c');
                return sb.ToString();
            }
            catch { return null; }
        }
        // SPLITS a hatch STYLE value "pattern|scale|transparency" into its parts. A legacy bare-pattern value
        // splits to (pattern, null, null) — the caller falls back to a pattern-only compare.
        private static void SplitHatchStyle(string v, out string pat, out double? sc, out int? tp)
        {
            pat = v ?? ""; sc = null; tp = null;
            string[] parts = (v ?? "").Split('|');
            // With no '|' the whole value is the pattern. A null value gives an empty pattern.
            if (parts.Length >= 1) pat = parts[0];
            double ds; int it;
            // Scale and transparency parse with the invariant culture, so "1.5" reads the same on
            // every machine locale. A part that will not parse stays null and is then left out of
            // every compare.
            if (parts.Length >= 2 && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out ds)) sc = ds;
            if (parts.Length >= 3 && int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out it)) tp = it;
        }
        // TRUE when two STYLE values are the same whole hatch: the same pattern, and the same scale and
        // transparency where both carry one.
        private static bool HatchStyleEquals(string a, string b)
        {
            string pa, pb; double? sa, sb; int? ta, tb;
            SplitHatchStyle(a, out pa, out sa, out ta);
            SplitHatchStyle(b, out pb, out sb, out tb);
            // Patterns compare without regard to case. A legacy bare-pattern value stops here in
            // effect, because its scale and transparency are null and are skipped below.
            if (!string.Equals(pa, pb, StringComparison.OrdinalIgnoreCase)) return false;
            if (sa != null && sb != null)
            {
                // The scale tolerance is 1% of the larger scale, but never below 0.001. For
                // example, 2.0 and 2.015 give eps 0.02, so they count as equal. 0.0005 and 0.0012
                // differ by 0.0007, which is under the 0.001 floor, so they are also equal.
                // HatchStyleDiff uses the same formula, so the two must change together.
                double eps = Math.Max(0.001, 0.01 * Math.Max(Math.Abs(sa.Value), Math.Abs(sb.Value)));
                if (Math.Abs(sa.Value - sb.Value) > eps) return false;
            }
            // Transparencies within one percent of each other count as equal, so 30 and 31 match
            // but 30 and 32 do not. When either side has no transparency, it is left out of the
            // compare.
            if (ta != null && tb != null && Math.Abs(ta.Value - tb.Value) > 1) return false;
            return true;
        }

        // Which of pattern / scale / transparency differ, in words; "differs" when none can be named.
        // Tolerances match HatchStyleEquals.
        private static string HatchStyleDiff(string observed, string alloc)
        {
            string opat, apat; double? osc, asc; int? otp;
            SplitHatchStyle(observed, out opat, out osc, out otp);
            int? atp;
            SplitHatchStyle(alloc, out apat, out asc, out atp);
            List<string> d = new List<string>();
            CultureInfo inv = CultureInfo.InvariantCulture;
            if (!string.Equals(opat, apat, StringComparison.OrdinalIgnoreCase)) d.Add("pattern " + opat + " vs " + apat);
            if (osc != null && asc != null)
            {
                double eps = Math.Max(0.001, 0.01 * Math.Max(Math.Abs(osc.Value), Math.Abs(asc.Value)));
                if (Math.Abs(osc.Value - asc.Value) > eps) d.Add("scale " + osc.Value.ToString("0.###", inv) + " vs " + asc.Value.ToString("0.###", inv));
            }
            if (otp != null && atp != null && Math.Abs(otp.Value - atp.Value) > 1) d.Add("transparency " + otp.Value + "% vs " + atp.Value + "%");
            return d.Count > 0 ? string.Join(", ", d.ToArray()) : "differs";
        }
        /// <summary>The hatch STYLE as words for the drill rows: the pattern, then the measured scale and
        /// transparency when the value carries them. A legacy value with neither shows the pattern alone.</summary>
        private static string PrettyHatchStyle(string v)
        {
            string pat; double? sc; int? tp;
            SplitHatchStyle(v, out pat, out sc, out tp);
            CultureInfo inv = CultureInfo.InvariantCulture;
            string s = pat;
            if (sc != null) s += "  ·  scale " + sc.Value.ToString("0.###", inv);
            // A transparency of 0 is not shown, though it still takes part in compares.
            if (tp != null && tp.Value > 0) s += "  ·  transp " + tp.Value + "%";
            return s;
        }

        /// <summary>Adds one unread tally: sums it per block, path and kind, and keeps the largest such
        /// sum per block and path.</summary>
        internal static void TallyUnread(Dictionary<string, Dictionary<string, int>> at,
            Dictionary<string, int> byKind, string head, string path, string kind, int n)
        {
            head = head ?? ""; path = path ?? "";
            // byKind keyed block+path+kind, never a key shared by every location with the same kind.
            string k = head + "\n" + path.ToLowerInvariant() + "\n" + kind;
            int have;
            byKind.TryGetValue(k, out have);
            have += n;
            byKind[k] = have;
            Dictionary<string, int> per;
            if (!at.TryGetValue(head, out per)) { per = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase); at[head] = per; }
            int prev;
            per.TryGetValue(path, out prev);
            // Only the largest per-kind sum is kept for a block and path, not the total across
            // kinds. For example, kind a adding 3 and kind b adding 5 leaves 5 in the entry, not
            // 8.
            if (have > prev) per[path] = have;
        }
    }
}
