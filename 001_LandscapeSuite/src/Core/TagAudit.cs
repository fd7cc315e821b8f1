/*
 * Builds a tag-coverage audit of one project from the drawing scan's rows and writes it out as
 * fixed-width text and as an xlsx workbook. Build makes several passes over the same row list, one
 * per row Kind. It keeps only drawings inside the project register, folds coverage rows into
 * per-drawing, per-item cover rows and project totals, turns suspect rows into tags to check, and
 * judges code rows against the project code map and, through CrossDrawingCodes, across drawings.
 * Every case it cannot count goes into a skip row, and AddProvenance records where each registered
 * drawing's numbers came from. Summary renders the finished Report as text, and Fill turns that
 * text plus the row lists into worksheets.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using LandscapeSuite.Core.Xl;
using LandscapeSuite.Data;
using LandscapeSuite.Drawing;

namespace LandscapeSuite.Core
{
    // ── Tag Audit — "where are the tags?" as an artefact ──────────────
    //
    // WHAT THIS ANSWERS
    //
    // A plant schedule counts the PROJECT — every instance of an item,
    // wherever it sits. A tagging audit asks a different question: which
    // instances has no tag spoken for?
    //
    // THE SHAPE OF A REPORT
    //
    //   project coverage     covered / placed
    //   by drawing           which drawings hold the missed instances
    //   by item              … and which items they are
    //   by code              the same item carrying different codes across the
    //                        project, and the same code on two items
    //   suspect              geometric coverage says yes, but the tag's own
    //                        identity says the arrow is pointing at something
    //                        else — or at nothing at all
    //   not audited          everything that could not be judged or was
    //                        deliberately left out — each by reason, because a
    //                        number that leaves things out without saying so
    //                        is worse than no number at all
    //
    // FRESHNESS. A closed drawing answers from its stored scan; an OPEN
    // drawing always answers live. A snapshot never speaks for a drawing
    // someone has open.
    //
    // THE BLIND SPOT, STATED. A plant tag remembers a POINT, not a handle,
    // so coverage is decided purely by geometry. A tag whose arrow sits on a
    // different item's instance still marks that instance covered. The
    // disagreement is listed under the tags to check; it is reported, not
    // repaired.

    public static class TagAudit
    {
        /// <summary>
        /// Worksheet names that Fill passes to AddWorksheet. The Summary sheet is built from the
        /// Summary text, and each of the others from one of the Report's row lists.
        /// </summary>
        public const string SheetSummary  = "Summary";
        public const string SheetMissed   = "Missed";
        public const string SheetCoverage = "Coverage";
        public const string SheetCodes    = "Code Conflicts";
        public const string SheetSuspects = "Tags to Check";
        public const string SheetSkipped  = "Not Audited";

        // One cover row per (drawing, item, variant) — the same grain the
        // collector tallies at, so nothing is re-aggregated on the way out.
        public class CoverRow
        {
            public string Path;
            public string ItemKey;            // name \x01 variant-key, verbatim
            public string Name;
            /// <summary>
            /// Holds the tail of ItemKey from the separator character onward, kept exactly as the
            /// scan wrote it so CountEngine.VariantSlug and VariantWords receive the same form. It
            /// is empty when the key has no separator.
            /// </summary>
            public string VariantKey;
            public string Category;           // shelf path, or a marker when the library lacks the item
            /// <summary>
            /// Per-kind instance tallies summed from the "cov" rows for this drawing and item.
            /// Overlay and Frozen are kept beside the four coverage kinds but stay out of Placed
            /// and Covered.
            /// </summary>
            public int Direct, Group, Area, Missed, Overlay, Frozen;
            /// <summary>
            /// Example: Direct 4, Group 2, Area 0 and Missed 3 give Placed 9 and Covered 6, so the
            /// row reads 3 missed out of 9.
            /// </summary>
            public int Placed { get { return Direct + Group + Area + Missed; } }
            public int Covered { get { return Direct + Group + Area; } }
        }

        // One row per CODE CONFLICT.
        public class CodeRow
        {
            public string Class;    // "c1"     one item wearing more than one code
                                    //          across the project's drawings
                                    // "c2"     one code worn by more than one item
                                    // "c2-map" the project's own code map gives
                                    //          one code to more than one item
                                    // "c3"     a tag's code disagrees with the
                                    //          project's own code map
            public string Item;
            /// <summary>
            /// Readable variant words from VariantWords. It is empty on c2 and c2-map rows, where
            /// Item already joins several "name [variant]" labels.
            /// </summary>
            public string Variant;
            /// <summary>
            /// On c1 rows, every code the item wears, each with the drawings and tag counts it was
            /// seen in. On c2, c2-map and c3 rows, one code.
            /// </summary>
            public string Seen;
            /// <summary>
            /// Set only on c3 rows, to the code the project map resolves for this item and variant.
            /// </summary>
            public string Expected;
            /// <summary>
            /// A single file name on c3 rows and "the project code map" on c2-map rows. It is empty
            /// on c1 and c2 rows, whose Seen text already names the drawings.
            /// </summary>
            public string Where;
            public int N;           // tags affected
            /// <summary>
            /// Plain-language explanation for the What column. On c2-map rows N counts the items
            /// sharing the code, not tags.
            /// </summary>
            public string Note;
        }

        // One row per thing the audit LOOKED AT but could not judge, or
        // deliberately left out — kept, counted and named, because an audit
        // that silently drops its hard cases reads as complete when it is not.
        public class SkipRow
        {
            /// <summary>
            /// Short label for the case, shown first on the Not Audited sheet and in the summary's
            /// NOT AUDITED list.
            /// </summary>
            public string Reason;
            /// <summary>
            /// A sorted, " · "-joined list of file names built by Join, or empty when the case is
            /// project-wide or no file set was kept.
            /// </summary>
            public string Where;
            public string Note;
            /// <summary>
            /// How many things were left out. Zero marks a case whose size is not known, such as an
            /// unloadable code map, an unread register or incomplete evidence. Such a row still
            /// appears in the lists but adds nothing to the caption's "not audited" total.
            /// </summary>
            public int N;
        }

        // One row per TAG THAT MAY SPEAK FOR THE WRONG THING. Geometry counts
        // it as coverage; the tag's own identity says otherwise.
        public class SuspectRow
        {
            /// <summary>
            /// Already cut down to a file name by Build, unlike CoverRow.Path, which keeps the full
            /// path.
            /// </summary>
            public string Path;
            public string Why;            // "mismatch" · "adrift" · "ambiguous" · otherwise unresolvable
            public string Code;           // the code the tag is wearing
            public string Says;           // the item its identity line names
            public string OnWhat;         // the item whose instance it arrow-points at, or "—"
            public string Where;          // a coordinate, so it can be found
            public string Note;
            public int N;                 // tags with this verdict in this drawing
        }

        /// <summary>
        /// Accumulator filled by Build and AddProvenance and read by Line, Summary and Fill. The
        /// totals and the suspect split are plain fields set during Build; nothing recomputes them
        /// from the lists afterwards.
        /// </summary>
        public class Report
        {
            /// <summary>
            /// Stamp taken when the report object is created. It names the export file and heads
            /// the summary.
            /// </summary>
            public DateTime When = DateTime.Now;

            /// <summary>
            /// Project the audit is for. Write and WriteBook refuse a report without it, and
            /// Summary reads its code and name for the title.
            /// </summary>
            public Project P;
            public readonly List<CoverRow> Cover = new List<CoverRow>();
            public readonly List<CodeRow> Codes = new List<CodeRow>();
            public readonly List<SkipRow> Skipped = new List<SkipRow>();
            public readonly List<SuspectRow> Suspects = new List<SuspectRow>();
            /// <summary>
            /// One line per registered drawing saying whether it answered live, from a stored
            /// snapshot, or not at all. AddProvenance fills these lines and sorts them.
            /// </summary>
            public readonly List<string> Sources = new List<string>();

            // Whether the project's drawing register could be read at all.
            // False means the audit ran over "whatever was open", possibly
            // including other projects' drawings.
            public bool RegisterUnread;
            /// <summary>
            /// Message of the exception that stopped Build's own register read, shown in the
            /// summary banner. It stays null when only the cross-drawing pass failed to read the
            /// register.
            /// </summary>
            public string RegisterWhy;

            // Instances to leave alone, and why. Neither is "missed":
            //   Overlay  allocated overlay / section hatches sharing one
            //            boundary; only the bottom one is an instance.
            //   Frozen   the instance is on a frozen or off layer.
            // Reported so the user sees them counted, never silently deducted.
            public int Overlay;
            public int Frozen;

            // Derived DIRECTLY from the cover rows, never tallied on the side.
            // project coverage = Covered / Placed.
            public int Direct, Group, Area, Missed;

            /// <summary>
            /// These mirror CoverRow's properties, and the four fields are the sums over all cover
            /// rows, so project coverage always equals the sheet totals.
            /// </summary>
            public int Placed { get { return Direct + Group + Area + Missed; } }
            public int Covered { get { return Direct + Group + Area; } }

            // The number of DISTINCT drawings the missed instances sit in.
            public int DrawingsWithMissed;

            /// <summary>
            /// Counts of c1 and c2 rows. C2 also counts the c2-map rows Build adds, and both C1 and
            /// C2 feed Suspect.
            /// </summary>
            public int C1, C2;

            public int C3;          // listed BUT NOT counted in Suspect: the
                                    // code refresh rewrites these by itself.

            // Things the drawing walk reported it could not judge.
            public int Unjudged;

            // THE SUSPECT SPLIT.
            // SusMismatch: the arrow sits squarely on a DIFFERENT item's
            // instance. SusAmbiguous: more than one instance under the arrow,
            // not all of the tag's item. SusUnresolvable: nothing to compare
            // against, or no arrow recorded.
            public int SusMismatch;
            public int SusAmbiguous;
            public int SusUnresolvable;
            public int SusUnlisted;   // tags with a verdict, beyond the per-drawing cap
            public int SusAdrift;     // right area, leader no longer inside it
            // Everything listed as a tag to check.
            public int Suspect
            {
                // Example: mismatch 2, adrift 1, ambiguous 0, unresolvable 1, C1 1 and C2 0 give
                // 5. C3 and SusUnlisted are not part of this total.
                get { return SusMismatch + SusAdrift + SusAmbiguous + SusUnresolvable + C1 + C2; }
            }

            // The one-line caption. An incomplete audit must not present
            // itself as a findings number, so it also says what was not audited.
            public string Line()
            {
                // Example: Direct 10, Group 5, Area 3 and Missed 2, all in one drawing, begin the
                // caption as "project 18/20 covered · 2 missed in 1 drawing(s)". Each later clause
                // is added only when its count is above zero.
                var sb = new StringBuilder();
                sb.Append("project ").Append(Covered).Append('/').Append(Placed).Append(" covered");

                // The tick appears only when something was placed and nothing was missed. An empty
                // project gets neither clause.
                if (Missed > 0)
                    sb.Append(" · ").Append(Missed).Append(" missed in ")
                      .Append(DrawingsWithMissed).Append(" drawing(s)");
                else if (Placed > 0)
                    sb.Append(" ✓");

                // This conflict count adds C3, which Suspect leaves out. C1 and C2 show up both
                // here and again in the "to check" count below, because Suspect includes them.
                int cc = C1 + C2 + C3;
                if (cc > 0) sb.Append(" · ").Append(cc).Append(" code conflict(s)");
                // Only the adrift clause chooses between singular and plural wording; the other
                // clauses write "(s)".
                if (SusAdrift > 0)
                    sb.Append(" · ").Append(SusAdrift).Append(SusAdrift == 1
                        ? " tag adrift"
                        : " tags adrift");

                // adrift tags are named above; they are not counted again here
                int other = Suspect - SusAdrift;
                // other still includes C1 and C2, since Suspect does.
                if (other > 0)
                    sb.Append(" · ").Append(other).Append(" tag(s) to check");

                // Skip rows with N of zero add nothing here, so a failed code-map load is listed
                // on the sheet but not counted in the caption.
                int skp = 0;
                foreach (SkipRow s in Skipped) skp += s.N;
                if (skp > 0)
                    sb.Append(" · ").Append(skp).Append(" not audited");

                // Appended last, so the scope warning ends the caption whatever else it says.
                if (RegisterUnread)
                    sb.Append(" · ⚠ NOT register-scoped — the register could not be read");

                return sb.ToString();
            }
        }

        // ── build ──

        public static Report Build(List<DrawingStyleRow> rows, Project p,
                                   List<BlockDef> blocks, List<Category> cats)
        {
            // Build reads the same row list once for each Kind: "cov" for coverage, "sus" for
            // suspects, "code" for codes (twice, counting the cross-drawing pass), and "unjudged"
            // for what the walk could not read. Skip rows are added as each pass finishes, and
            // provenance comes last.
            var r = new Report { P = p };
            // A null row list is treated as empty. That gives a zero report that still carries its
            // provenance and skip rows.
            if (rows == null) rows = new List<DrawingStyleRow>();

            // ── name every item ──
            var byName = new Dictionary<string, BlockDef>(StringComparer.OrdinalIgnoreCase);
            // The name lookup ignores case and keeps the first definition seen for a name. The id
            // lookup keeps the last one seen. Both serve CountEngine.DefForKeyHead and ItemName.
            var byId   = new Dictionary<string, BlockDef>(StringComparer.Ordinal);
            if (blocks != null)
                foreach (BlockDef d in blocks)
                {
                    if (d == null) continue;
                    if (d.Name != null && !byName.ContainsKey(d.Name)) byName[d.Name] = d;
                    if (d.Id != null) byId[d.Id] = d;
                }

            // Category id to name, and child id to parent id, used by CatOf and RootOf. Only one
            // parent step is ever followed.
            var catName = new Dictionary<string, string>(StringComparer.Ordinal);
            var parent  = new Dictionary<string, string>(StringComparer.Ordinal);
            if (cats != null)
                foreach (Category c in cats)
                {
                    // A repeated category id overwrites the earlier entry.
                    catName[c.Id] = c.Name;
                    if (c.ParentId != null) parent[c.Id] = c.ParentId;
                }

            // ── the scope boundary: the project's register ──
            //
            // The only boundary a project keeps is "the drawings attached to
            // this project". Without it, every drawing open when this runs
            // would count — including ones that belong to other projects.
            // Rows outside the register are COUNTED and NAMED, never dropped.
            var reg = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // regRead starts true. Only an exception from the register query clears it here, and
            // the cross-drawing pass below can clear it as well.
            bool regRead = true;
            try
            {
                // Each registered path is stored both as written and as a full path, so a row path
                // matches in either form. The inner catch skips only the full-path form when a
                // path cannot be normalised.
                foreach (ProjectDrawing pd in Db.GetProjectDrawings(p.Id))
                {
                    if (pd == null || string.IsNullOrEmpty(pd.Path)) continue;
                    reg.Add(pd.Path);
                    try { reg.Add(Path.GetFullPath(pd.Path)); } catch { }
                }
            }
            catch (Exception ex)
            {
                // When the register cannot be read, the report is LABELLED:
                // "whatever was open" and "this project's" must never share
                // a banner.
                regRead = false;
                r.RegisterUnread = true;
                r.RegisterWhy = ex.Message;
                Fault.Note("TagAudit.register", ex);
            }

            // ── coverage, from the scan's cover rows ──
            int nonRegInstances = 0, nonRegFindings = 0;
            // Rows from drawings outside the register are tallied here and named in one skip row
            // at the end.
            var nonRegPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Keyed by drawing path plus item key, so the same item placed in two drawings yields
            // two cover rows.
            var cov = new Dictionary<string, CoverRow>(StringComparer.Ordinal);
            var missedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // The variant key each item's slug came from, so a tag's slug can
            // be turned back into readable variant words.
            var slugVk = new Dictionary<string, string>(StringComparer.Ordinal);
            // unknown counts cover rows whose item the library lacks, that is one per
            // drawing-and-item pair, not one per instance.
            int unknown = 0;
            var unknownFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (DrawingStyleRow d in rows)
            {
                // This pass reads coverage rows only; the later loops over the same list pick up
                // the other kinds.
                if (d == null || d.Kind != "cov") continue;

                // OUT OF SCOPE — counted, never folded into the project's numbers.
                if (!InJob(reg, regRead, d.Path))
                {
                    // Only the four kinds that make up Placed count as excluded instances. Overlay
                    // and frozen rows from unregistered drawings enter no number at all.
                    if (d.Value == "direct"
                        || d.Value == "group"
                        || d.Value == "area"
                        || d.Value == "missed")
                    {
                        nonRegInstances += d.N;
                        nonRegPaths.Add(File(d.Path));
                    }
                    continue;
                }

                // The separator character keeps path and item key apart, so no concatenation of
                // two different pairs can collide.
                string key = d.Path + "\x0001" + d.ItemKey;
                if (!cov.TryGetValue(key, out CoverRow row))
                {
                    string ik = d.ItemKey ?? "";
                    // The key is split at its first separator: the part before it becomes Name and
                    // the rest becomes VariantKey. A key with no separator is all name with an
                    // empty VariantKey.
                    int sep = ik.IndexOf('\x0001');
                    row = new CoverRow
                    {
                        Path = d.Path ?? "",
                        ItemKey = ik,
                        Name = sep < 0 ? ik : ik.Substring(0, sep),
                        VariantKey = sep < 0 ? "" : ik.Substring(sep),
                    };
                    // The item is looked up once, when the cover row is first created. Its
                    // category and slug map entry are fixed then and are not revisited by later
                    // rows with the same key.
                    BlockDef def = CountEngine.DefForKeyHead(row.Name, byId, byName);
                    if (def != null)
                    {
                        row.Category = CatOf(def, catName, parent);
                        // Records which variant key produced each "id|slug" pair, so code and
                        // suspect rows, which carry only a slug, can still print variant words. A
                        // later row with the same pair overwrites the entry.
                        slugVk[def.Id + "|" + CountEngine.VariantSlug(row.VariantKey)] = row.VariantKey;
                    }
                    else
                    {
                        // Rows for items the library lacks still count toward Placed, Covered and
                        // Missed. They are only marked here and listed once more as a skip row.
                        row.Category = "— not in the library —";
                        unknown++;
                        unknownFiles.Add(File(row.Path));
                    }
                    cov[key] = row;
                }

                // Values other than these six add nothing, although the cover row has already been
                // created for them.
                switch (d.Value)
                {
                    case "direct":  row.Direct += d.N;  break;
                    case "group":   row.Group += d.N;   break;
                    case "area":    row.Area += d.N;    break;
                    case "overlay": row.Overlay += d.N; break;
                    case "frozen":  row.Frozen += d.N;  break;
                    case "missed":
                        row.Missed += d.N;
                        // the drawing counts toward DrawingsWithMissed
                        if (d.N > 0) missedPaths.Add(row.Path);
                        break;
                }
            }

            // Project totals are summed from the finished cover rows, so the summary numbers and
            // the Coverage sheet cannot drift apart.
            foreach (CoverRow row in cov.Values)
            {
                r.Cover.Add(row);
                r.Direct  += row.Direct;
                r.Group   += row.Group;
                r.Area    += row.Area;
                r.Missed  += row.Missed;
                r.Overlay += row.Overlay;
                r.Frozen  += row.Frozen;
            }
            // Distinct drawings holding at least one missed instance. A missed row whose N is zero
            // does not count.
            r.DrawingsWithMissed = missedPaths.Count;

            // worst first, then by drawing and item — the order a report is read
            r.Cover.Sort((a, b2) =>
            {
                // Sorted by Missed, descending: rows missing 5, 0 and 2 come out as 5, 2, 0. Ties
                // fall back to file name, then item name, both ignoring case.
                int c = b2.Missed.CompareTo(a.Missed);
                if (c != 0) return c;
                c = string.Compare(File(a.Path), File(b2.Path), StringComparison.OrdinalIgnoreCase);
                if (c != 0) return c;
                return string.Compare(a.Name ?? "", b2.Name ?? "", StringComparison.OrdinalIgnoreCase);
            });

            // N here is the count of cover rows, matching the unknown counter above.
            if (unknown > 0)
                r.Skipped.Add(new SkipRow
                {
                    Reason = "instances of an item the library no longer holds",
                    Where = Join(unknownFiles),
                    N = unknown,
                    Note = "counted as placed, but the item cannot be named or coded — "
                         + "re-register it, or the instances are stale",
                });

            // ── suspects: geometric coverage says yes, the tag's identity says no ──
            int unlisted = 0;
            // Suspect pass over the "sus" rows. Rows from outside the register add to
            // nonRegFindings instead of the suspect split.
            var unlistedFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (DrawingStyleRow d in rows)
            {
                if (d == null || d.Kind != "sus") continue;
                if (!InJob(reg, regRead, d.Path))
                {
                    nonRegFindings += d.N;
                    nonRegPaths.Add(File(d.Path));
                    continue;
                }

                // A row that does not unpack is skipped and counted nowhere.
                CalloutPlacer.SuspectTag st = CalloutPlacer.UnpackSuspect(d.ItemKey, d.Value);
                if (st == null) continue;

                // A "more" verdict stands for tags beyond the per-drawing listing cap, not for a
                // tag of its own, so it is tallied and named but never listed.
                if (st.Why == "more")
                {
                    unlisted += d.N;
                    unlistedFiles.Add(File(d.Path));
                    continue;
                }

                // Says names the tag's own item. A known id gives the item name plus variant
                // words. An unknown id with a stored name is marked as gone from the library, and
                // a tag with no name at all gets a placeholder.
                string says = !string.IsNullOrEmpty(st.TagPid) && byId.ContainsKey(st.TagPid)
                    ? ItemName(byId, st.TagPid) + Suffix(VariantWords(Vk(slugVk, st.TagPid, st.TagSlug)))
                    : string.IsNullOrEmpty(st.TagName)
                        ? "(the tag names no item)"
                        : st.TagName + "  (no longer in the library)";
                // OnWhat prefers the name stored with the tag, then the library name for a stored
                // id, and otherwise a dash.
                string onWhat = !string.IsNullOrEmpty(st.OnName) ? st.OnName
                              : !string.IsNullOrEmpty(st.OnPid) ? ItemName(byId, st.OnPid)
                              : "—";

                // An empty worn code is shown as "∅" before CodeForDisplay formats it. The
                // coordinate uses invariant culture with up to three decimals, so 12.5 prints as
                // "12.5".
                r.Suspects.Add(new SuspectRow
                {
                    Path = File(d.Path),
                    Why = st.Why,
                    Code = CalloutPlacer.CodeForDisplay(string.IsNullOrEmpty(st.Worn) ? "∅" : st.Worn),
                    Says = says,
                    OnWhat = onWhat,
                    Where = st.HasPoint
                        ? st.X.ToString("0.###", CultureInfo.InvariantCulture) + ", "
                          + st.Y.ToString("0.###", CultureInfo.InvariantCulture)
                        : "",
                    Note = st.Note,
                    N = d.N,
                });

                // Any verdict other than the three named here is counted as unresolvable, whatever
                // text it carries.
                if (st.Why == "mismatch") r.SusMismatch += d.N;
                else if (st.Why == "adrift") r.SusAdrift += d.N;
                else if (st.Why == "ambiguous") r.SusAmbiguous += d.N;
                else r.SusUnresolvable += d.N;
            }
            // SusUnlisted stays outside Suspect. It appears as its own summary line and as a skip
            // row.
            r.SusUnlisted = unlisted;

            // Rank puts mismatch first, then adrift, then ambiguous, then everything else. Within
            // a rank, rows sort by drawing and then by what the tag says.
            r.Suspects.Sort((a, b2) =>
            {
                int c = Rank(a.Why).CompareTo(Rank(b2.Why));
                if (c != 0) return c;
                c = string.Compare(a.Path ?? "", b2.Path ?? "", StringComparison.OrdinalIgnoreCase);
                if (c != 0) return c;
                return string.Compare(a.Says ?? "", b2.Says ?? "", StringComparison.OrdinalIgnoreCase);
            });

            if (unlisted > 0)
                r.Skipped.Add(new SkipRow
                {
                    Reason = "tags flagged for a look but not listed one by one",
                    Where = Join(unlistedFiles),
                    N = unlisted,
                    Note = "a drawing lists its first 200 — a file whose plants were all swapped "
                         + "would otherwise write thousands of rows. They are counted here, never dropped",
                });

            // ── codes: each tag against the project's own code map ──
            object codeCtx = null;
            // codeCtx stays null if loading throws, and the JudgeCode and ResolveJobCode calls
            // below still receive it.
            try
            {
                codeCtx = CalloutPlacer.LoadCodeCtx();
            }
            catch (Exception ex)
            {
                Fault.Note("TagAudit.LoadCodeCtx", ex);
                // N is zero because how many tags went unjudged is not known at this point. The
                // note warns that a zero c3 count then means no comparison ran.
                r.Skipped.Add(new SkipRow
                {
                    Reason = "THE PROJECT'S CODE MAP COULD NOT BE LOADED — no tag was judged for correctness",
                    Where = "",
                    N = 0,
                    Note = ex.Message + " — \"c3: 0\" below means the comparison never ran, "
                         + "not that every tag agrees with the project",
                });
            }

            // Counters for code rows that cannot be judged: the item is gone from the library, the
            // code is blank, or the map has no code. Each keeps its own set of file names.
            int noItem = 0, blank = 0;
            var noItemFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var blankFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var noCode = new Dictionary<string, int>(StringComparer.Ordinal);
            var noCodeFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (DrawingStyleRow d in rows)
            {
                string pid, slug;
                // Code rows must be in scope and carry an item key that splits into id and slug. A
                // key that does not split is ignored without a count.
                if (d == null || d.Kind != "code" || !InJob(reg, regRead, d.Path)
                    || !CalloutPlacer.SplitCodeKey(d.ItemKey, out pid, out slug))
                    continue;

                string file = File(d.Path);
                // A blank code is counted here and then still judged below. The same tags can
                // therefore also show up as c3 or under "no code in the map".
                if (string.Equals(d.Value, "∅", StringComparison.Ordinal))
                {
                    blank += d.N;
                    blankFiles.Add(file);
                }

                // An item missing from the library ends the row here, before any judging.
                if (!byId.ContainsKey(pid))
                {
                    noItem += d.N;
                    noItemFiles.Add(file);
                    continue;
                }

                string expected;
                // JudgeCode hands back the map's code through expected. Only the NoAnswer and
                // Stale verdicts change the report; any other verdict adds nothing.
                CalloutPlacer.CodeVerdict verdict = CalloutPlacer.JudgeCode(codeCtx, pid, slug, d.Value, out expected);
                if (verdict == CalloutPlacer.CodeVerdict.NoAnswer)
                {
                    int had;
                    // noCode is keyed by item key, so its Count is the number of distinct
                    // item-and-variant keys while its values add up tags.
                    noCode.TryGetValue(d.ItemKey, out had);
                    noCode[d.ItemKey] = had + d.N;
                    noCodeFiles.Add(file);
                }
                else if (verdict == CalloutPlacer.CodeVerdict.Stale)
                {
                    // One c3 row per scan row, so one item disagreeing in three drawings yields
                    // three rows.
                    r.Codes.Add(new CodeRow
                    {
                        Class = "c3",
                        Item = ItemName(byId, pid),
                        Variant = VariantWords(Vk(slugVk, pid, slug)),
                        Seen = CalloutPlacer.CodeForDisplay(d.Value),
                        Expected = expected,
                        Where = file,
                        N = d.N,
                        Note = "the tag disagrees with this project's code map",
                    });
                    // C3 counts rows, not tags; the tags are in each row's N.
                    r.C3++;
                }
            }

            // ── codes across drawings ──
            bool crossRegRead;
            // CrossDrawingCodes reads the register again on its own. Every row it returns that is
            // not c1 counts toward C2.
            foreach (CodeRow c in CrossDrawingCodes(rows, blocks, cats, p, out crossRegRead))
            {
                r.Codes.Add(c);
                if (c.Class == "c1") r.C1++;
                else r.C2++;
            }
            // If that second read failed, the report is marked unread and regRead is cleared. The
            // unjudged pass and the scope warning below then treat every path as in scope, and
            // RegisterWhy keeps whatever Build's own read left there.
            if (!crossRegRead)
            {
                r.RegisterUnread = true;
                regRead = false;
            }

            // ── the project map giving one code to more than one item ──
            var mapCodes = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            // Groups each cover row's project-map code with the distinct "name [variant]" labels
            // it resolves to. Example: if the map gives one code to both "Oak [large]" and "Ash",
            // that code collects two labels and becomes one c2-map row with N 2.
            foreach (CoverRow row in r.Cover)
            {
                BlockDef def = CountEngine.DefForKeyHead(row.Name, byId, byName);
                if (def == null) continue;
                string slug = CountEngine.VariantSlug(row.VariantKey);
                string code = null;
                // An exception from the resolver is swallowed, and the row is treated as having no
                // code.
                try { code = CalloutPlacer.ResolveJobCode(codeCtx, def.Id, slug); } catch { }
                if (string.IsNullOrEmpty(code)) continue;

                string label = def.Name + Suffix(VariantWords(row.VariantKey));
                List<string> items;
                if (!mapCodes.TryGetValue(code, out items))
                {
                    items = new List<string>();
                    mapCodes[code] = items;
                }
                // Labels are de-duplicated, so an item placed in several drawings counts once per
                // code.
                if (!items.Contains(label)) items.Add(label);
            }
            foreach (KeyValuePair<string, List<string>> kv in mapCodes)
            {
                if (kv.Value.Count < 2) continue;
                // Sorted so the joined Item text does not depend on dictionary order.
                kv.Value.Sort(StringComparer.OrdinalIgnoreCase);
                r.Codes.Add(new CodeRow
                {
                    Class = "c2-map",
                    Item = string.Join(" / ", kv.Value.ToArray()),
                    Variant = "",
                    Seen = kv.Key,
                    Expected = "",
                    Where = "the project code map",
                    N = kv.Value.Count,
                    Note = "the project map itself gives this code to more than one item — "
                         + "fix it with a code override before it reaches more sheets",
                });
                // c2-map rows go into C2 and therefore into Suspect as well.
                r.C2++;
            }

            // Ordinal class order puts "c1", "c2", "c2-map" and "c3" in that sequence, then item
            // name ignoring case.
            r.Codes.Sort((a, b2) =>
            {
                int c = string.Compare(a.Class, b2.Class, StringComparison.Ordinal);
                if (c != 0) return c;
                return string.Compare(a.Item ?? "", b2.Item ?? "", StringComparison.OrdinalIgnoreCase);
            });

            if (noItem > 0)
                r.Skipped.Add(new SkipRow
                {
                    Reason = "tags for an item no longer in the library",
                    Where = Join(noItemFiles),
                    N = noItem,
                    Note = "the Δ drops these silently; here they are counted — the tag is on paper "
                         + "whether or not the library still knows the item",
                });

            // N is the total number of tags across every item key the map could not code. The note
            // gives the number of such keys.
            if (noCode.Count > 0)
            {
                int tags = 0;
                foreach (KeyValuePair<string, int> kv in noCode) tags += kv.Value;
                r.Skipped.Add(new SkipRow
                {
                    Reason = "the project map has no code for these items",
                    Where = Join(noCodeFiles),
                    N = tags,
                    Note = noCode.Count.ToString() + " item(s) · their tags are NOT audited for correctness — "
                         + "a code the map cannot justify is never written and never judged",
                });
            }

            if (blank > 0)
                r.Skipped.Add(new SkipRow
                {
                    Reason = "tags wearing a blank code",
                    Where = Join(blankFiles),
                    N = blank,
                    Note = "a bubble on the drawing with nothing in it",
                });

            // Overlay and Frozen come from the cover totals. No file set was kept for them, so
            // Where stays empty.
            if (r.Overlay > 0)
                r.Skipped.Add(new SkipRow
                {
                    Reason = "NOT TAGGABLE — allocated overlay / section hatches (H:1, H:2)",
                    Where = "",
                    N = r.Overlay,
                    Note = "one boundary carries two or three hatches and only the bottom is an instance; "
                         + "never covered, never missed",
                });

            if (r.Frozen > 0)
                r.Skipped.Add(new SkipRow
                {
                    Reason = "OUT OF REACH — instances on a frozen or off layer",
                    Where = "",
                    N = r.Frozen,
                    Note = "tagging an invisible object confuses the sheet, so they are neither covered "
                         + "nor missed — the hatch collector's rule, now applied to blocks too",
                });

            // ── what the drawing walk could not judge ──
            int unreadObjects = 0, noCoverage = 0, noFacts = 0;
            // Unjudged rows are split by Value. "coverage" marks a drawing whose coverage was
            // never computed, "tagfacts" marks a tag fingerprint that could not be read, and any
            // other value counts as objects the walk could not read.
            var unreadFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var noCoverageFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (DrawingStyleRow d in rows)
            {
                if (d == null || d.Kind != "unjudged" || !InJob(reg, regRead, d.Path)) continue;
                if (d.Value == "coverage")
                {
                    noCoverage += d.N;
                    noCoverageFiles.Add(File(d.Path));
                }
                else if (d.Value == "tagfacts")
                {
                    // Fingerprint failures keep no file list, so their skip row names no drawings.
                    noFacts += d.N;
                }
                else
                {
                    unreadObjects += d.N;
                    unreadFiles.Add(File(d.Path));
                }
            }
            // The sum of all three. A non-zero value makes the summary withhold its ticks and
            // print a NOT JUDGED line.
            r.Unjudged = unreadObjects + noCoverage + noFacts;

            if (noCoverage > 0)
                r.Skipped.Add(new SkipRow
                {
                    Reason = "DRAWINGS WHOSE TAG COVERAGE COULD NOT BE COMPUTED AT ALL",
                    Where = Join(noCoverageFiles),
                    N = noCoverage,
                    Note = "nothing in them was measured, so they contribute NO covered and NO missed. "
                         + "Read their zero as \"not looked at\", never as clean — open one and it answers live",
                });

            if (unreadObjects > 0)
                r.Skipped.Add(new SkipRow
                {
                    Reason = "objects the drawing walk could not read",
                    Where = Join(unreadFiles),
                    N = unreadObjects,
                    Note = "they are in no covered, missed or placed number above — "
                         + "the counts for these drawings are SHORT by this much",
                });

            if (noFacts > 0)
                r.Skipped.Add(new SkipRow
                {
                    Reason = "drawings whose tag fingerprint could not be read",
                    Where = "",
                    N = noFacts,
                    Note = "their tag geometry is not compared against the project's; "
                         + "a restyle they need would not show",
                });

            // DrawingScanner.LastStyleTrouble is static state left by the scanner. Any non-empty
            // message adds an N-zero row: listed, but not counted in the caption.
            if (!string.IsNullOrEmpty(DrawingScanner.LastStyleTrouble))
                r.Skipped.Add(new SkipRow
                {
                    Reason = "THE EVIDENCE ITSELF IS INCOMPLETE",
                    Where = "",
                    N = 0,
                    Note = DrawingScanner.LastStyleTrouble + " — some drawings contributed nothing to this report "
                         + "and are not listed as having done so. Every number above is a floor, not a total",
                });

            // Checked after the cross-drawing pass, so a failure in either register read produces
            // this row.
            if (!regRead)
                r.Skipped.Add(new SkipRow
                {
                    Reason = "THE REGISTER COULD NOT BE READ — this report is NOT register-scoped",
                    Where = "",
                    N = 0,
                    Note = "every open drawing's rows are in these totals, including any that belong to "
                         + "another project (" + (r.RegisterWhy ?? "no reason given")
                         + "). Read the numbers as \"whatever was open\", not as this project's",
                });

            // Instances and tag findings from unregistered drawings share one row; the note keeps
            // the two counts apart.
            if (nonRegInstances > 0 || nonRegFindings > 0)
                r.Skipped.Add(new SkipRow
                {
                    Reason = "in a drawing that is open but NOT in the register",
                    Where = Join(nonRegPaths),
                    N = nonRegInstances + nonRegFindings,
                    Note = nonRegInstances.ToString() + " instance(s) and " + nonRegFindings.ToString()
                         + " tag finding(s), excluded from the project totals — the register is what the "
                         + "project is. Add the drawing to the register and it counts",
                });

            // Runs last because it reads the register again and appends its own skip rows and the
            // source list.
            AddProvenance(r, rows);
            return r;
        }

        // An unreadable or empty register scopes nothing: every path is in.
        static bool InJob(HashSet<string> reg, bool regRead, string path)
        {
            // With the register unread or empty, nothing can be excluded, so every row is in
            // scope.
            if (!regRead) return true;
            if (reg.Count == 0) return true;
            // Once the register holds paths, a row with no path, such as one from an unsaved
            // drawing, is out of scope.
            if (string.IsNullOrEmpty(path)) return false;
            if (reg.Contains(path)) return true;
            // The full path is tried as a second form. A path that cannot be normalised counts as
            // out of scope.
            try { return reg.Contains(Path.GetFullPath(path)); }
            catch { return false; }
        }

        // ── codes across drawings ──

        public static List<CodeRow> CrossDrawingCodes(List<DrawingStyleRow> rows, List<BlockDef> blocks,
                                                      List<Category> cats, Project job = null)
        {
            // Convenience overload that drops whether the register could be read.
            bool registerRead;
            return CrossDrawingCodes(rows, blocks, cats, job, out registerRead);
        }

        public static List<CodeRow> CrossDrawingCodes(List<DrawingStyleRow> rows, List<BlockDef> blocks,
                                                      List<Category> cats, Project job, out bool registerRead)
        {
            // registerRead stays true when job is null, because then no register is consulted and
            // every code row counts.
            registerRead = true;
            var list = new List<CodeRow>();
            // A null row list gives an empty result without touching the register.
            if (rows == null) return list;

            var reg = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Same register gathering as in Build: both the written and the full form of each
            // path.
            if (job != null)
            {
                try
                {
                    foreach (ProjectDrawing pd in Db.GetProjectDrawings(job.Id))
                    {
                        if (pd == null || string.IsNullOrEmpty(pd.Path)) continue;
                        reg.Add(pd.Path);
                        try { reg.Add(Path.GetFullPath(pd.Path)); } catch { }
                    }
                }
                catch (Exception ex)
                {
                    registerRead = false;
                    Fault.Note("TagAudit.CrossDrawingCodes/register", ex);
                }
            }

            // The lookup tables are rebuilt from the same inputs as in Build, so this method also
            // works when called on its own.
            var byId   = new Dictionary<string, BlockDef>(StringComparer.Ordinal);
            var byName = new Dictionary<string, BlockDef>(StringComparer.OrdinalIgnoreCase);
            if (blocks != null)
                foreach (BlockDef d in blocks)
                {
                    if (d == null) continue;
                    if (d.Id != null) byId[d.Id] = d;
                    if (d.Name != null && !byName.ContainsKey(d.Name)) byName[d.Name] = d;
                }

            var catName = new Dictionary<string, string>(StringComparer.Ordinal);
            var parent  = new Dictionary<string, string>(StringComparer.Ordinal);
            if (cats != null)
                foreach (Category c in cats)
                {
                    catName[c.Id] = c.Name;
                    if (c.ParentId != null) parent[c.Id] = c.ParentId;
                }

            // Rebuilds the "id|slug" to variant-key map from the "cov" rows of every drawing, with
            // no register filter, only so variant words can be printed.
            var slugVk = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (DrawingStyleRow d in rows)
            {
                if (d == null || d.Kind != "cov") continue;
                string ik = d.ItemKey ?? "";
                int sep = ik.IndexOf('\x0001');
                string name = sep < 0 ? ik : ik.Substring(0, sep);
                string vk = sep < 0 ? "" : ik.Substring(sep);
                BlockDef def = CountEngine.DefForKeyHead(name, byId, byName);
                if (def != null) slugVk[def.Id + "|" + CountEngine.VariantSlug(vk)] = vk;
            }

            // item code key → code worn → drawing → tags
            var worn = new Dictionary<string, Dictionary<string, Dictionary<string, int>>>(StringComparer.Ordinal);
            // worn nests item code key, then code worn, then file name, then tag count. Example:
            // key K worn "A" on two tags in plan1 and "B" on one tag in plan2 gives worn[K] = {A:
            // {plan1: 2}, B: {plan2: 1}}.
            foreach (DrawingStyleRow d in rows)
            {
                if (d == null || d.Kind != "code") continue;
                // InJob is applied only when a job is given. With registerRead false it lets every
                // path through.
                if (job != null && !InJob(reg, registerRead, d.Path)) continue;
                string pid, slug;
                if (!CalloutPlacer.SplitCodeKey(d.ItemKey, out pid, out slug)) continue;

                Dictionary<string, Dictionary<string, int>> byCode;
                if (!worn.TryGetValue(d.ItemKey, out byCode))
                {
                    byCode = new Dictionary<string, Dictionary<string, int>>(StringComparer.Ordinal);
                    worn[d.ItemKey] = byCode;
                }
                Dictionary<string, int> byFile;
                // A null code is stored as the empty string. c1 still counts it as a distinct
                // code; c2 skips it.
                if (!byCode.TryGetValue(d.Value ?? "", out byFile))
                {
                    byFile = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                    byCode[d.Value ?? ""] = byFile;
                }
                int had;
                // Tallies are kept by file name, so two drawings with the same file name in
                // different folders share one entry.
                byFile.TryGetValue(File(d.Path), out had);
                byFile[File(d.Path)] = had + d.N;
            }

            // c1 — one item, more than one code
            foreach (KeyValuePair<string, Dictionary<string, Dictionary<string, int>>> item in worn)
            {
                string pid, slug;
                // An item needs at least two distinct worn codes, and its key must split into id
                // and slug.
                if (item.Value.Count < 2 || !CalloutPlacer.SplitCodeKey(item.Key, out pid, out slug)) continue;

                var seen = new List<string>();
                int tags = 0;
                foreach (KeyValuePair<string, Dictionary<string, int>> code in item.Value)
                {
                    // Each entry shows a displayed code with its drawings and tag counts, as built
                    // by Where. N sums every code's tags, which is 3 in the example above.
                    seen.Add("\"" + CalloutPlacer.CodeForDisplay(code.Key) + "\" in " + Where(code.Value));
                    tags += Sum(code.Value);
                }
                seen.Sort(StringComparer.OrdinalIgnoreCase);
                list.Add(new CodeRow
                {
                    Class = "c1",
                    Item = ItemName(byId, pid),
                    Variant = VariantWords(Vk(slugVk, pid, slug)),
                    Seen = string.Join("  ·  ", seen.ToArray()),
                    Expected = "",
                    Where = "",
                    N = tags,
                    Note = "the same item wears " + item.Value.Count.ToString() + " different codes across the project",
                });
            }

            // c2 — one code, more than one item
            var byCodeItems = new Dictionary<string, Dictionary<string, int>>(StringComparer.Ordinal);
            // Inverts worn into code, then item key, then tags, skipping empty and blank codes. A
            // code worn under two item keys, whether two items or two variants of one, becomes a
            // c2 row.
            foreach (KeyValuePair<string, Dictionary<string, Dictionary<string, int>>> item in worn)
                foreach (KeyValuePair<string, Dictionary<string, int>> code in item.Value)
                {
                    if (string.IsNullOrEmpty(code.Key) || string.Equals(code.Key, "∅", StringComparison.Ordinal))
                        continue;
                    Dictionary<string, int> items;
                    if (!byCodeItems.TryGetValue(code.Key, out items))
                    {
                        items = new Dictionary<string, int>(StringComparer.Ordinal);
                        byCodeItems[code.Key] = items;
                    }
                    int had;
                    items.TryGetValue(item.Key, out had);
                    items[item.Key] = had + Sum(code.Value);
                }

            // Only codes worn under two or more item keys are reported.
            foreach (KeyValuePair<string, Dictionary<string, int>> code in byCodeItems)
            {
                if (code.Value.Count < 2) continue;
                var names = new List<string>();
                var domains = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                int tags = 0;
                foreach (KeyValuePair<string, int> item in code.Value)
                {
                    string pid, slug;
                    if (!CalloutPlacer.SplitCodeKey(item.Key, out pid, out slug)) continue;
                    names.Add(ItemName(byId, pid) + Suffix(VariantWords(Vk(slugVk, pid, slug))));
                    BlockDef def;
                    // Domains are root category names. An item missing from the library adds "?",
                    // which can make the set look larger than the real domains.
                    domains.Add(byId.TryGetValue(pid, out def) ? RootOf(def, catName, parent) : "?");
                    tags += item.Value;
                }
                names.Sort(StringComparer.OrdinalIgnoreCase);
                // The row is added whether or not the items sit in different domains; only the
                // note changes.
                list.Add(new CodeRow
                {
                    Class = "c2",
                    Item = string.Join(" / ", names.ToArray()),
                    Variant = "",
                    Seen = CalloutPlacer.CodeForDisplay(code.Key),
                    Expected = "",
                    Where = "",
                    N = tags,
                    Note = domains.Count > 1
                        ? "one code, two items — in different domains (" + Join(domains)
                          + "), which is legal: codes are unique within a domain"
                        : "one code, two items — in the same domain",
                });
            }

            return list;
        }

        // ── where the numbers came from ──

        static void AddProvenance(Report r, List<DrawingStyleRow> rows)
        {
            // The whole body is guarded so any failure becomes an N-zero skip row instead of
            // costing the report.
            try
            {
                // withRows and withCover are keyed by the row path as written. Registered paths
                // are matched against them in that same written form.
                var withRows = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var withCover = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (DrawingStyleRow d in rows)
                {
                    if (d == null) continue;
                    withRows.Add(d.Path ?? "");
                    if (d.Kind == "cov") withCover.Add(d.Path ?? "");
                }

                int preCover = 0;
                var preCoverFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Open documents are matched by full path, so a drawing that is open reads as LIVE
                // before any disk or scan check.
                HashSet<string> open = DrawingScanner.OpenDocPaths();
                var scans = new Dictionary<string, DrawingScanInfo>(StringComparer.OrdinalIgnoreCase);
                // If the scan table cannot be read, every drawing is treated as having no known
                // scan.
                try
                {
                    foreach (DrawingScanInfo s in Db.GetDrawingScans()) scans[s.Path] = s;
                }
                catch { }

                int silent = 0, missing = 0, unreadable = 0;
                // Reads the register a further time. If this throws, the outer catch records it.
                foreach (ProjectDrawing pd in Db.GetProjectDrawings(r.P.Id))
                {
                    if (pd == null || string.IsNullOrEmpty(pd.Path)) continue;
                    string full;
                    try { full = Path.GetFullPath(pd.Path); }
                    catch { full = pd.Path; }
                    string file = File(pd.Path);

                    // Checks run in this order: open means live; absent from disk means missing; a
                    // known scan that failed means unreadable; no rows means silent; otherwise the
                    // drawing is a snapshot.
                    if (open.Contains(full))
                    {
                        r.Sources.Add("LIVE walk · " + file);
                    }
                    else if (!System.IO.File.Exists(pd.Path))
                    {
                        r.Sources.Add("✕ MISSING · " + file + " — not on disk");
                        missing++;
                    }
                    else
                    {
                        DrawingScanInfo scan;
                        bool known = scans.TryGetValue(pd.Path, out scan);
                        if (known && scan != null && !scan.Ok)
                        {
                            r.Sources.Add("✕ UNREADABLE · " + file + " — " + scan.Note);
                            unreadable++;
                        }
                        else if (!withRows.Contains(pd.Path))
                        {
                            r.Sources.Add("⚠ SILENT · " + file + " — registered, closed, and contributed nothing");
                            silent++;
                        }
                        else
                        {
                            // A snapshot with rows but no "cov" rows predates tag coverage. It is
                            // still listed as a source, but its instances are in none of the
                            // totals.
                            if (!withCover.Contains(pd.Path))
                            {
                                preCover++;
                                preCoverFiles.Add(file);
                            }
                            // DeltaLog.Age receives null when no scan record matched the path.
                            r.Sources.Add("snapshot · " + file + " · scanned "
                                + DeltaLog.Age(known && scan != null ? scan.ScannedUtc : null)
                                + (withCover.Contains(pd.Path) ? "" : "  ⚠ no coverage rows"));
                        }
                    }
                }

                if (preCover > 0)
                    r.Skipped.Add(new SkipRow
                    {
                        Reason = "drawings whose stored scan predates tag coverage",
                        Where = Join(preCoverFiles),
                        N = preCover,
                        Note = "their instances are NOT in the covered/missed numbers. The one-time backfill "
                             + "re-reads them a file at a time while AutoCAD is idle; open the palette and "
                             + "leave it a moment, or open the drawing once",
                    });

                // Sorting by the whole text groups lines by their leading marker.
                r.Sources.Sort(StringComparer.OrdinalIgnoreCase);

                if (silent > 0)
                    r.Skipped.Add(new SkipRow
                    {
                        Reason = "registered drawings that contributed no rows at all",
                        Where = "",
                        N = silent,
                        Note = "never scanned on this build, or genuinely holding nothing of ours — "
                             + "open one and it answers live",
                    });

                if (missing > 0)
                    r.Skipped.Add(new SkipRow
                    {
                        Reason = "registered drawings missing from disk",
                        Where = "",
                        N = missing,
                        Note = "nothing could be read",
                    });

                if (unreadable > 0)
                    r.Skipped.Add(new SkipRow
                    {
                        Reason = "registered drawings that could not be read",
                        Where = "",
                        N = unreadable,
                        Note = "locked, mid-save or torn — last good rows kept, never presented as this week's",
                    });
            }
            catch (Exception ex)
            {
                // Logged first. The inner try keeps a second failure while reporting from
                // escaping.
                Fault.Note("TagAudit.AddProvenance", ex);
                try
                {
                    r.Skipped.Add(new SkipRow
                    {
                        Reason = "WHERE THE NUMBERS CAME FROM could not be worked out",
                        Where = "",
                        N = 0,
                        Note = ex.Message + " — the source list below is incomplete, and a drawing missing "
                             + "from it has NOT been shown to have contributed anything",
                    });
                }
                catch { }
            }
        }

        // ── write ──

        public static string Write(Report r)
        {
            // A project is required. The file goes into the "Issues" export shelf, named from the
            // project word, the title and the report's timestamp, and the path is returned to the
            // caller.
            if (r == null || r.P == null)
                throw new InvalidOperationException("no project.");
            string path = Path.Combine(
                ExportFolder.Shelf("Issues"),
                ProjectHomes.FileName(ProjectHomes.Word(r.P), "Tag Audit", r.When, ".xlsx"));
            WriteBook(r, path);
            return path;
        }

        public static void WriteBook(Report r, string path)
        {
            if (r == null || r.P == null) throw new InvalidOperationException("no project.");
            // The workbook is disposed by the using block even if Fill or SaveAs throws.
            using (var wb = new XlWorkbook())
            {
                Fill(wb, r);
                // The target folder is created first so SaveAs can write to a folder that does not
                // yet exist.
                string dir = Path.GetDirectoryName(Path.GetFullPath(path));
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                wb.SaveAs(path);
            }
        }

        /// <summary>
        /// Sheets are added in a fixed order: Summary, Missed, Coverage, Code Conflicts, Tags to
        /// Check and Not Audited.
        /// </summary>
        static void Fill(XlWorkbook wb, Report r)
        {
            // the summary is laid out for fixed-width text; runs of two or more
            // spaces split it into columns, and whole numbers become numbers
            var sum = wb.AddWorksheet(SheetSummary);
            int sr = 1;
            bool first = true;
            // Example: "  placed instances   42" has a lead of 2 and splits into "placed
            // instances" and "42". Column A gets the text with its two spaces restored, and column
            // B gets the number 42.
            foreach (string line in Summary(r).Replace("\r", "").Split('\n'))
            {
                string t = line ?? "";
                // Skips the line of '=' under the title. A line of spaces alone falls through to
                // the blank check below.
                if (t.Length > 0 && t.Trim(new[] { ' ', '=' }).Length == 0) continue; // the ==== rule
                // A blank text line leaves an empty sheet row, so the sections stay apart.
                if (t.Trim().Length == 0) { sr++; continue; }

                // Leading spaces are put back only on the first cell, so indentation survives as
                // text.
                int lead = t.Length - t.TrimStart(' ').Length;
                string[] f = Regex.Split(t.Trim(), @"\s{2,}");
                for (int k = 0; k < f.Length; k++)
                {
                    XlCell xc = sum.Cell(sr, k + 1);
                    int num;
                    // Only cells after the first can become numbers; the first column always stays
                    // text.
                    if (k > 0 && int.TryParse(f[k], NumberStyles.Integer, CultureInfo.InvariantCulture, out num))
                        xc.Value = num;
                    else
                        xc.Value = ExportSafe.Cell((k == 0 ? new string(' ', lead) : "") + f[k]);
                }

                // The first line that is not a rule is the title.
                if (first)
                {
                    sum.Cell(sr, 1).Style.Font.Bold = true;
                    sum.Cell(sr, 1).Style.Font.FontSize = 13;
                    first = false;
                }
                else if (lead == 0 && IsHead(t))
                {
                    // Unindented all-caps lines such as "THE ANSWER" become bold headings.
                    sum.Cell(sr, 1).Style.Font.Bold = true;
                }
                sr++;
            }
            // The first three columns get fixed widths because the summary text is not resized to
            // its contents.
            sum.Column(1).Width = 34;
            sum.Column(2).Width = 10;
            sum.Column(3).Width = 60;

            // ── one row per (drawing, item, variant) with missed instances ──
            var missed = new List<object[]>();
            // The Missed sheet lists only rows with something missed, in the cover sort order,
            // worst first.
            foreach (CoverRow row in r.Cover)
                if (row.Missed > 0)
                    missed.Add(new object[]
                    {
                        File(row.Path), row.Category, row.Name,
                        VariantWords(row.VariantKey), row.Missed, row.Placed,
                    });
            Sheet(wb, SheetMissed,
                new[] { "Drawing", "Category", "Item", "Variant", "Missed", "Placed" },
                missed);

            var cov = new List<object[]>();
            // The Coverage sheet lists every cover row, including those with nothing missed.
            foreach (CoverRow row in r.Cover)
                cov.Add(new object[]
                {
                    File(row.Path), row.Category, row.Name,
                    VariantWords(row.VariantKey), row.Placed, row.Direct,
                    row.Group, row.Area, row.Missed, row.Overlay, row.Frozen,
                });
            Sheet(wb, SheetCoverage,
                new[] { "Drawing", "Category", "Item", "Variant", "Placed",
                        "Direct", "Group", "Area", "Missed", "Not Taggable", "Out of Reach" },
                cov);

            var codes = new List<object[]>();
            foreach (CodeRow c in r.Codes)
                codes.Add(new object[] { c.Class, c.Item, c.Variant, c.Seen, c.Expected, c.Where, c.N, c.Note });
            Sheet(wb, SheetCodes,
                new[] { "Kind", "Item", "Variant", "Code Seen", "Code Expected", "Drawing", "Tags", "What" },
                codes);

            // Columns are written in heading order, not in SuspectRow field order.
            var sus = new List<object[]>();
            foreach (SuspectRow c in r.Suspects)
                sus.Add(new object[] { c.Path, c.Code, c.Says, c.OnWhat, c.Why, c.Where, c.Note, c.N });
            Sheet(wb, SheetSuspects,
                new[] { "Drawing", "Code Worn", "Tag Says It Is", "Sitting On", "Why", "At", "What", "Tags" },
                sus);

            var skip = new List<object[]>();
            foreach (SkipRow s in r.Skipped) skip.Add(new object[] { s.Reason, s.N, s.Where, s.Note });
            Sheet(wb, SheetSkipped, new[] { "Reason", "Count", "Where", "Note" }, skip);
        }

        // a heading is a line whose letters, up to any " — ", are all capitals
        static bool IsHead(string line)
        {
            // Example: "NOT AUDITED — what could not be judged, and why" is cut at " — " to "NOT
            // AUDITED", which has no lower-case letter, so it counts as a heading.
            string s = line.Trim();
            int dash = s.IndexOf(" — ", StringComparison.Ordinal);
            if (dash > 0) s = s.Substring(0, dash);
            bool letters = false;
            foreach (char ch in s)
            {
                if (!char.IsLetter(ch)) continue;
                letters = true;
                if (char.IsLower(ch)) return false;
            }
            // A line with no letters at all is not a heading.
            return letters;
        }

        static void Sheet(XlWorkbook wb, string name, string[] heads, List<object[]> rows)
        {
            var ws = wb.AddWorksheet(name);
            // Header row: bold on a light grey fill.
            for (int c = 0; c < heads.Length; c++)
            {
                ws.Cell(1, c + 1).Value = heads[c];
                ws.Cell(1, c + 1).Style.Font.Bold = true;
                ws.Cell(1, c + 1).Style.Fill.BackgroundColor = XlColor.FromArgb(232, 234, 238);
            }

            int row = 2;
            // An empty list still gets a "None" cell, so the sheet does not look unwritten.
            if (rows.Count == 0) ws.Cell(row, 1).Value = "None";
            foreach (object[] vals in rows)
            {
                // Ints stay numbers. Strings go through ExportSafe.Cell, and any other value type
                // is written as an empty string.
                for (int c = 0; c < vals.Length; c++)
                    ws.Cell(row, c + 1).Value = vals[c] is int ? vals[c] : ExportSafe.Cell(vals[c] as string ?? "");
                row++;
            }
            // Column widths follow the written contents.
            ws.AdjustColumnsToContents();
        }

        // ── the summary ──

        public static string Summary(Report r)
        {
            // Reads r.P for the title. Fill's column split depends on the gaps of two or more
            // spaces laid out below.
            var sb = new StringBuilder();
            string title = "TAG AUDIT — " + r.P.Code + " — " + r.P.Name;
            sb.AppendLine(title);
            // The underline matches the title's length, and Fill drops it.
            sb.AppendLine(new string('=', title.Length));
            sb.AppendLine("generated " + r.When.ToString("yyyy-MM-dd HH:mm") + " by " + Brand.Product + ".");
            sb.AppendLine();

            // The banner leads the report so an unscoped run cannot be read as this project's.
            if (r.RegisterUnread)
            {
                sb.AppendLine("⚠⚠  THIS REPORT IS NOT REGISTER-SCOPED  ⚠⚠");
                sb.AppendLine("  The project's drawing register could not be read"
                    + (string.IsNullOrEmpty(r.RegisterWhy) ? "" : " (" + r.RegisterWhy + ")") + ".");
                sb.AppendLine("  Everything open contributed, including drawings that may");
                sb.AppendLine("  belong to ANOTHER PROJECT. Every number below means \"whatever");
                sb.AppendLine("  was open\", not \"this project\". Fix the register and run it again.");
                sb.AppendLine();
            }

            sb.AppendLine("THE ANSWER");
            sb.AppendLine("  " + r.Line());
            sb.AppendLine();
            // Labels are padded so each number sits two or more spaces away, which is the gap Fill
            // splits on.
            sb.AppendLine("  placed instances   " + r.Placed.ToString());
            sb.AppendLine("    direct           " + r.Direct.ToString() + "   (an arrow point on the instance)");
            sb.AppendLine("    group            " + r.Group.ToString() + "   (a live count-leader ×N bubble speaks for them)");
            sb.AppendLine("    area             " + r.Area.ToString() + "   (a hatch named by handle)");
            sb.AppendLine("    MISSED           " + r.Missed.ToString());
            sb.AppendLine("  not taggable       " + r.Overlay.ToString() + "   (H:1 / H:2 overlay + section hatches)");
            sb.AppendLine("  out of reach       " + r.Frozen.ToString() + "   (frozen or off layers)");
            sb.AppendLine("  tags to check      " + r.Suspect.ToString());
            sb.AppendLine("    mismatch         " + r.SusMismatch.ToString() + "   (points at a different item)");
            sb.AppendLine("    adrift           " + r.SusAdrift.ToString() + "   (right area, leader no longer inside it)");
            sb.AppendLine("    one item, 2 codes " + r.C1.ToString());
            sb.AppendLine("    one code, 2 items " + r.C2.ToString());
            sb.AppendLine("    ambiguous        " + r.SusAmbiguous.ToString() + "   (more than one instance under the arrow)");
            sb.AppendLine("    unresolvable     " + r.SusUnresolvable.ToString() + "   (nothing there, or nothing to compare)");
            // The c3 line is printed only when C3 is non-zero, and is marked as outside the total
            // above.
            if (r.C3 > 0)
                sb.AppendLine("  behind the project map " + r.C3.ToString()
                    + "   (listed, NOT counted above — the code refresh rewrites these by itself)");
            if (r.Unjudged > 0)
                sb.AppendLine("  NOT JUDGED         " + r.Unjudged.ToString()
                    + "   (never read — the numbers above are a FLOOR; see NOT AUDITED)");
            sb.AppendLine();
            sb.AppendLine("  \"covered\", never \"tagged\": a plant under a count leader's ×N");
            sb.AppendLine("  bubble is covered, and forty of them are not four tags.");
            sb.AppendLine();

            // Up to 15 missed rows are shown, in the cover sort order; the count of the rest
            // follows.
            if (r.Missed > 0)
            {
                sb.AppendLine("WHAT IS MISSED — worst first");
                int shown = 0;
                foreach (CoverRow row in r.Cover)
                {
                    if (row.Missed <= 0) continue;
                    if (shown >= 15) break;
                    shown++;
                    // Pad widths 22 and 34 line up the columns; a longer value gets two trailing
                    // spaces instead.
                    sb.AppendLine("  " + Pad(File(row.Path), 22)
                        + Pad(row.Name + Suffix(VariantWords(row.VariantKey)), 34)
                        + row.Missed.ToString() + " of " + row.Placed.ToString() + " missed");
                }
                // rowsMissed counts cover rows with something missed, not instances.
                int rowsMissed = 0;
                foreach (CoverRow row in r.Cover)
                    if (row.Missed > 0) rowsMissed++;
                if (rowsMissed > shown)
                    sb.AppendLine("  … and " + (rowsMissed - shown).ToString() + " more row(s) — all of them on the Missed sheet");
                sb.AppendLine();
                sb.AppendLine("  Instances are not listed one by one: a plant tag remembers a");
                sb.AppendLine("  POINT, not a handle, so there is no per-instance identity to");
                sb.AppendLine("  print. Open the drawing and use 🔦 Highlight remaining /");
                sb.AppendLine("  drifting.");
                sb.AppendLine();
            }

            sb.AppendLine("TAGS THAT MAY BE ON THE WRONG THING");
            // The tick is withheld when anything went unjudged or the register was unread.
            if (r.Suspect == 0)
            {
                sb.AppendLine(r.Unjudged > 0 || r.RegisterUnread
                    ? "  nothing was found — but see NOT AUDITED below: part of this project was never read, so this is not a ✓"
                    : "  every tag agrees with what it points at, and no code is used two ways ✓");
            }
            else
            {
                sb.AppendLine("  Each tag says which item it is about; each instance says");
                sb.AppendLine("  which item it IS. These are the ones where the two do not");
                sb.AppendLine("  line up. NONE OF THEM IS CALLED WRONG — a tag can differ");
                sb.AppendLine("  from what it points at for honest reasons (two plants at");
                sb.AppendLine("  one point, an arrow dragged by hand, a count leader over a");
                sb.AppendLine("  deliberate mixture). This is a list to LOOK at, and the");
                sb.AppendLine("  audit has changed none of them.");
                sb.AppendLine();
                // Each count is padded to six characters so the explanations line up.
                sb.AppendLine("  mismatch      " + Pad(N(r.SusMismatch), 6) + "the arrow sits squarely on ONE instance, and it is a different item");
                sb.AppendLine("  ambiguous     " + Pad(N(r.SusAmbiguous), 6) + "two or more instances at that point, not all the tag's item");
                sb.AppendLine("  unresolvable  " + Pad(N(r.SusUnresolvable), 6) + "nothing under the arrow to compare against, or no arrow recorded");
                if (r.SusUnlisted > 0)
                    sb.AppendLine("  not listed    " + Pad(N(r.SusUnlisted), 6) + "beyond the 200-a-drawing listing cap — counted, not dropped");
                sb.AppendLine();

                // The first 15 suspect rows in Rank order; the rest are counted below.
                int shown = 0;
                foreach (SuspectRow s in r.Suspects)
                {
                    if (shown >= 15) break;
                    shown++;
                    sb.AppendLine("  " + Pad(s.Path, 20) + Pad("\"" + s.Code + "\"", 10) + Pad(s.Says, 28)
                        + "→ " + s.OnWhat + (string.IsNullOrEmpty(s.Where) ? "" : "   @ " + s.Where));
                }
                if (r.Suspects.Count > shown)
                    sb.AppendLine("  … and " + (r.Suspects.Count - shown).ToString() + " more");
                sb.AppendLine();
                sb.AppendLine("  Every one of them, with its reason and a coordinate to");
                sb.AppendLine("  find it by, is on the Tags to Check sheet.");
            }
            sb.AppendLine();

            sb.AppendLine("CODES ACROSS DRAWINGS");
            // With no code rows at all, the tick again depends on everything having been read.
            if (r.Codes.Count == 0)
            {
                sb.AppendLine(r.Unjudged > 0 || r.RegisterUnread
                    ? "  nothing disagrees in what was read — and part of this project was not read (see NOT AUDITED)"
                    : "  nothing disagrees ✓");
            }
            else
            {
                sb.AppendLine("  c1  one item, two codes      " + r.C1.ToString());
                sb.AppendLine("  c2  one code, two items      " + r.C2.ToString());
                sb.AppendLine("  c3  tag vs this project's map    " + r.C3.ToString());
                sb.AppendLine();
                // Up to 20 code rows, in class order.
                int shown = 0;
                foreach (CodeRow c in r.Codes)
                {
                    if (shown >= 20) break;
                    shown++;
                    // The ×N tail appears only when N is positive.
                    sb.AppendLine("  " + Pad(c.Class, 8) + Pad(c.Item + Suffix(c.Variant), 34)
                        + "\"" + c.Seen + "\""
                        + (string.IsNullOrEmpty(c.Expected) ? "" : " vs project \"" + c.Expected + "\"")
                        + (string.IsNullOrEmpty(c.Where) ? "" : "   " + c.Where)
                        + (c.N > 0 ? "   ×" + c.N.ToString() : ""));
                }
                if (r.Codes.Count > shown)
                    sb.AppendLine("  … and " + (r.Codes.Count - shown).ToString() + " more — all of them on the Code Conflicts sheet");
            }
            sb.AppendLine();

            sb.AppendLine("NOT AUDITED — what could not be judged, and why");
            // Each skip row's count is padded to seven characters, and its file list is bracketed
            // after the reason.
            if (r.Skipped.Count == 0)
            {
                sb.AppendLine("  nothing was skipped ✓");
            }
            else
            {
                foreach (SkipRow s in r.Skipped)
                    sb.AppendLine("  " + Pad(N(s.N), 7) + s.Reason
                        + (string.IsNullOrEmpty(s.Where) ? "" : "   [" + s.Where + "]"));
            }
            sb.AppendLine();

            sb.AppendLine("WHERE THE NUMBERS CAME FROM");
            foreach (string src in r.Sources)
                sb.AppendLine("  " + src);
            // No sources means the register listed no drawings, or the source list itself could
            // not be built.
            if (r.Sources.Count == 0)
                sb.AppendLine("  no registered drawings — nothing but open drawings could testify");
            sb.AppendLine();
            sb.AppendLine("  A closed drawing answers from its stored scan (gated on the");
            sb.AppendLine("  file's timestamp and size); an OPEN drawing always answers");
            sb.AppendLine("  live, saved or not — a snapshot may never speak for a drawing");
            sb.AppendLine("  someone has open.");
            sb.AppendLine();

            sb.AppendLine("WHAT THIS REPORT CANNOT SEE");
            sb.AppendLine("  · MODEL SPACE ONLY — a tag or an instance in a layout is invisible.");
            sb.AppendLine("  · TOP LEVEL ONLY — a suite item nested inside another block is not");
            sb.AppendLine("    seen, by this report or by any other tag tool in the suite.");
            sb.AppendLine("  · NO XREFS — external references are excluded everywhere counting");
            sb.AppendLine("    happens; xref-aware counting is a parked feature, not an oversight.");
            sb.AppendLine("  · REGISTERED DRAWINGS ONLY — the project register is the boundary.");
            sb.AppendLine("    A drawing that is open but not registered does not enter these");
            sb.AppendLine("    totals.");
            sb.AppendLine("  · SUITE-PLACED ITEMS ONLY — plain blocks carrying none of our");
            sb.AppendLine("    identity are counted by the schedule but cannot be tagged or");
            sb.AppendLine("    audited here.");
            sb.AppendLine("  · GEOMETRY, NOT IDENTITY — a plant tag remembers the point it was");
            sb.AppendLine("    placed at, not a handle, so COVERAGE is still decided purely by");
            sb.AppendLine("    geometry: a tag whose arrow sits on a different item's instance");
            sb.AppendLine("    still marks that instance covered, and the item it was really");
            sb.AppendLine("    meant for still reads as missed. What is new (2026-08-10) is that");
            sb.AppendLine("    the disagreement is now NOTICED and listed above — the blind spot");
            sb.AppendLine("    is reported, not repaired. Where it still cannot judge:");
            sb.AppendLine("      – two or more instances at one point: ambiguous, never a verdict;");
            sb.AppendLine("      – a tag with no arrow point recorded (placed before the suite");
            sb.AppendLine("        stored one) and a count leader whose member handles have");
            sb.AppendLine("        broken: unresolvable, listed, not guessed at;");
            sb.AppendLine("      – WHICH of the two is wrong. A tag on the wrong plant and a");
            sb.AppendLine("        plant swapped under a right tag look identical from here.");
            sb.AppendLine("    Only hatch tags are exact — they store the handle of the area");
            sb.AppendLine("    they name, so their identity check has no tolerance in it at all.");
            sb.AppendLine("  · A snapshot is only as fresh as the file it was taken from: a");
            sb.AppendLine("    drawing edited outside AutoCAD in a way that preserves its");
            sb.AppendLine("    timestamp and size would be believed.");
            sb.AppendLine();
            sb.AppendLine("This report READS. It has changed nothing in any drawing.");
            return sb.ToString();
        }

        // ── helpers ──

        static string Vk(Dictionary<string, string> slugToVk, string pid, string slug)
        {
            // Looks up the variant key recorded for "pid|slug"; it returns empty when no coverage
            // row produced that pair.
            string vk;
            return slugToVk.TryGetValue(pid + "|" + slug, out vk) ? vk : "";
        }

        /// <summary>
        /// Sort rank for suspect verdicts: mismatch 0, adrift 1, ambiguous 2, anything else 3.
        /// </summary>
        static int Rank(string why)
        {
            if (why == "mismatch") return 0;
            if (why == "adrift") return 1;
            if (why == "ambiguous") return 2;
            return 3;
        }

        static string ItemName(Dictionary<string, BlockDef> byId, string pid)
        {
            BlockDef d;
            // A missing or null definition gives a placeholder carrying a shortened id. A null pid
            // is looked up as the empty string.
            if (!byId.TryGetValue(pid ?? "", out d) || d == null)
                return "(item " + Short(pid) + " — not in the library)";
            return d.Name;
        }

        static string Short(string id)
        {
            // Example: a 12-character id keeps its first 8 characters plus "…"; ids of 8
            // characters or fewer stay whole, and an empty id becomes "?".
            if (string.IsNullOrEmpty(id)) return "?";
            if (id.Length <= 8) return id;
            return id.Substring(0, 8) + "…";
        }

        static string CatOf(BlockDef d, Dictionary<string, string> catName, Dictionary<string, string> parent)
        {
            // Passes the parent category's name and the item's own category name to
            // CountEngine.ShelfPath. Either is null when its lookup fails.
            string top = "";
            string parentId;
            if (parent.TryGetValue(d.CategoryId ?? "", out parentId))
                catName.TryGetValue(parentId, out top);
            string own;
            catName.TryGetValue(d.CategoryId ?? "", out own);
            return CountEngine.ShelfPath(top, own);
        }

        static string RootOf(BlockDef d, Dictionary<string, string> catName, Dictionary<string, string> parent)
        {
            string name, parentId;
            // Returns the parent's name when the category has a named parent, otherwise the
            // category's own name, otherwise "?". Only one level is climbed.
            if (parent.TryGetValue(d.CategoryId ?? "", out parentId) && catName.TryGetValue(parentId, out name))
                return name;
            if (!catName.TryGetValue(d.CategoryId ?? "", out name))
                return "?";
            return name;
        }

        public static string VariantWords(string vk)
        {
            string a, b, c, d;
            // Joins up to four non-empty parts with " · ". Example: parts "large", "", "multi" and
            // "" give "large · multi".
            CountEngine.SplitVariantKey(vk, out a, out b, out c, out d);
            var words = new List<string>();
            if (!string.IsNullOrEmpty(a)) words.Add(a);
            if (!string.IsNullOrEmpty(b)) words.Add(b);
            if (!string.IsNullOrEmpty(c)) words.Add(c);
            if (!string.IsNullOrEmpty(d)) words.Add(d);
            return string.Join(" · ", words.ToArray());
        }

        static string Suffix(string words)
        {
            // Example: "large" gives "  [large]", and an empty string gives nothing.
            return string.IsNullOrEmpty(words) ? "" : "  [" + words + "]";
        }

        static string File(string path)
        {
            // An empty path is shown as an unsaved drawing. A path GetFileName rejects is returned
            // whole.
            if (string.IsNullOrEmpty(path)) return "(unsaved drawing)";
            try { return Path.GetFileName(path); }
            catch { return path; }
        }

        static int Sum(Dictionary<string, int> byFile)
        {
            // Total tags over all drawings for one code.
            int n = 0;
            foreach (KeyValuePair<string, int> kv in byFile) n += kv.Value;
            return n;
        }

        static string Where(Dictionary<string, int> byFile)
        {
            var parts = new List<string>();
            // Example: {plan1: 2, plan2: 1} becomes "plan1 ×2 · plan2 ×1", sorted ignoring case.
            foreach (KeyValuePair<string, int> kv in byFile)
                parts.Add(kv.Key + " ×" + kv.Value.ToString());
            parts.Sort(StringComparer.OrdinalIgnoreCase);
            return string.Join(" · ", parts.ToArray());
        }

        static string Join(HashSet<string> set)
        {
            // Sorting gives the same text whatever order the set was filled in.
            var list = new List<string>(set);
            list.Sort(StringComparer.OrdinalIgnoreCase);
            return string.Join(" · ", list.ToArray());
        }

        static string N(int n)
        {
            // Invariant culture keeps counts free of locale digit grouping.
            return n.ToString(CultureInfo.InvariantCulture);
        }

        static string Pad(string s, int w)
        {
            s = s ?? "";
            // Example: Pad("abc", 6) gives "abc   ". A string already as long as w gets two extra
            // spaces, so the next column stays separate and Fill can still split on the gap.
            return s.Length < w ? s + new string(' ', w - s.Length) : s + "  ";
        }
    }
}
