using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core
{
    public static partial class SheetSet
    {
        /// <summary>The shipped plan of a fresh match line label.</summary>
        public static List<Seg> DefaultMatchLabel() => new List<Seg>()
            { new Seg { K = "text", V = "Match Line" }, new Seg { K = "text", V = " — See " },
              new Seg { K = "number", From = "discipline" } };


        // ------- small helpers -------

        public static bool RevOnTab(Ctx ctx) => ctx != null && ctx.Nm != null && ctx.Nm.RevTab == "B";
        public static bool RevInside(Ctx ctx) => ctx != null && ctx.Nm != null && ctx.Nm.RevTab == "C";

        /// <summary>the number as it prints in the title block cell: the plain number, or, when the revision
        /// goes inside the cell, the number with its revision appended.</summary>
        public static string NumberForTitleBlock(ProjectSheet s, Ctx ctx)
        {
            return InsideNumber(NumberFor(s, ctx), RevTextOf(s, ctx), ctx);
        }

        public static string InsideNumber(string number, string revPrint, Ctx ctx)
        {
            number = number ?? "";
            if (number.Length == 0 || !RevInside(ctx)) return number;
            var r = (revPrint ?? "").Trim();
            // the dash does not belong in the cell of a title block that does not print it
            if (r == "–" || r == "-") r = "";
            // Inside the cell, a sheet with no revision shows an em dash after the joining hyphen,
            // so the cell never ends in a bare hyphen.
            return number + "-" + (r.Length > 0 ? r : "—");
        }

        public static string RevTabOf(string v) => v == "B" ? "B" : v == "C" ? "C" : "A";

        /// <summary>the number with its revision text joined by an underscore</summary>
        public static string NumberWithRev(ProjectSheet s, Ctx ctx)
        {
            var plan = NumberFor(s, ctx);
            if (plan.Length == 0) return plan;
            string rev = RevTextOf(s, ctx);
            return rev.Length > 0 ? plan + "_" + rev : plan;
        }

        /// <summary>The name a printed PDF wears: the number with its revision, then the sheet's title.</summary>
        public static string FileStemFor(ProjectSheet s, Ctx ctx)
        {
            var number = NumberWithRev(s, ctx);
            string nm = TitleFor(s, ctx);
            if (nm.Length == 0) return number;   // nothing beside it to tab on — never a trailing space
            // Once the empty-title case has returned, this adds a space only when the number is
            // non-empty. A sheet with a title but no number gives an empty stem.
            return nm.Length > 0 && number.Length > 0 ? number + " " + nm : number;
        }

        /// <summary>Keeps the current number of every issued sheet whose number would change under the next
        /// naming settings. Returns how many were kept.</summary>
        public static int KeepIssued(List<ProjectSheet> set, Ctx now, Naming next)
        {
            if (set == null || now == null || next == null) return 0;
            // The copy differs from the current context only in its naming, so any change between
            // the two numbers comes from the recipe alone.
            var was = new Ctx { P = now.P, Cats = now.Cats, Kp = now.Kp, Nm = next, Sheets = now.Sheets,
                                DwgCat = now.DwgCat, Stage = now.Stage, Serials = now.Serials };
            int kept = 0;
            foreach (var s in set)
            {
                // Withdrawn, unissued and id-less sheets are skipped, because the kept map is
                // keyed by id and only issued numbers are held steady.
                if (s == null || IsOut(s) || !IsIssued(s) || string.IsNullOrEmpty(s.Id)) continue;
                string n = NumberFor(s, now);
                if (n.Length == 0) continue;
                // An older kept entry is cleared first so that NumberFor under the current context
                // reads the live recipe. The sheet is then pinned again only if the number still
                // moves.
                next.Kept.Remove(s.Id);
                string o = NumberFor(s, was);
                // The comparison is ordinal, so a change of letter case alone counts as a change
                // and keeps the current number.
                if (!string.Equals(n, o, StringComparison.Ordinal)) { next.Kept[s.Id] = n; kept++; }
            }
            return kept;
        }

        /// <summary>
        /// Normalises each sheet's number to its padded serial when the serial
        /// has moved or the number carries more digits than the pad. An issued
        /// number that matched the old number follows the new one.
        /// </summary>
        internal static void TidyCarried(List<ProjectSheet> all, Ctx ctx, Settled res)
        {
            if (all == null || ctx == null || ctx.Nm == null) return;
            foreach (var s in all)
            {
                if (s == null) continue;
                int oldHead = NumberOf(s);
                int head = SerialFor(s, ctx);
                if (oldHead <= 0 || head <= 0) continue;   // no plan number yet, or no recipe
                string next = Pad3(head);
                // extra typed zeros over the pad width go too
                if (head == oldHead && TrailingDigits(s.Number).Length <= next.Length) continue;
                if (string.Equals(s.Number, next, StringComparison.Ordinal)) continue;
                if (IsIssued(s))
                {
                    // an issued number that was the same as the number follows the renumber
                    var oldTail = s.IssuedNumber ?? "";
                    // The issued number follows only when it matched the stored number exactly,
                    // before the renumber. An issued number that was typed differently keeps its
                    // own text.
                    if (string.Equals(oldTail, s.Number ?? "", StringComparison.Ordinal))
                    {
                        s.IssuedNumber = next;
                        // Both lists are checked before adding, so a sheet appears in each list at
                        // most once even if this runs twice with the same result.
                        if (!res.IssuedFollowed.Contains(s)) res.IssuedFollowed.Add(s);
                    }
                    // any other issued number stays put
                }
                // The stored number is rewritten whether or not the sheet is issued. Only
                // IssuedNumber is left alone for an issued sheet whose issued text differs.
                s.Number = next;
                if (!res.Changed.Contains(s)) res.Changed.Add(s);
            }
        }

        /// <summary>sheets printing one number, grouped case-insensitively in the order the numbers first appear.
        /// Out sheets are excluded.</summary>
        public static List<KeyValuePair<string, List<ProjectSheet>>> PrintedTwice(List<ProjectSheet> set, Ctx ctx)
        {
            var order = new List<string>();
            // Grouping ignores case, so "L-101" and "l-101" count as the same printed number. The
            // key kept for a group is the first spelling seen.
            var by = new Dictionary<string, List<ProjectSheet>>(StringComparer.OrdinalIgnoreCase);
            if (set != null) foreach (var s in set)
            {
                if (s == null || IsOut(s)) continue;
                string n = NumberFor(s, ctx); if (n.Length == 0) continue;
                List<ProjectSheet> at;
                if (!by.TryGetValue(n, out at)) { at = new List<ProjectSheet>(); by[n] = at; order.Add(n); }
                at.Add(s);
            }
            var pairs = new List<KeyValuePair<string, List<ProjectSheet>>>();
            // Groups are reported in the order their numbers first appear, which keeps the panel
            // order stable between runs.
            foreach (var n in order) if (by[n].Count > 1) pairs.Add(new KeyValuePair<string, List<ProjectSheet>>(n, by[n]));
            return pairs;
        }

        // ------- the checks (shared by the panel and every reader) -------

        /// <summary>The checks the panel shows for a sheet set. They change no
        /// numbers; each failing check names its sheets and the action that
        /// fixes it.</summary>
        public static List<NumberCheck> NumberChecks(List<ProjectSheet> set, Ctx ctx, int cellChars)
        {
            var outc = new List<NumberCheck>();
            var sheets = new List<ProjectSheet>();
            // Withdrawn sheets are removed once here, so every check below judges only the sheets
            // that will print.
            if (set != null) foreach (var x in set) if (x != null && !IsOut(x)) sheets.Add(x);

            // 1 · no two sheets print the same number
            var doubles = new NumberCheck { Key = "unique", Name = CheckNames[0] };
            foreach (var pair in PrintedTwice(sheets, ctx))
            {
                doubles.Ok = false;
                doubles.Sheets.AddRange(pair.Value);
                // The summary line names only the first clashing number. All clashing sheets are
                // still collected for "Show Them".
                if (doubles.Line.Length == 0) doubles.Line = pair.Value.Count + " sheets print " + pair.Key;
            }
            // The check starts out Ok, so it stays Ok when no pair is found, and only then gets
            // the all-clear line.
            if (doubles.Ok) doubles.Line = "No two sheets print the same number"; else doubles.Act = "Show Them ›";
            outc.Add(doubles);

            // 2 · no serial repeats the parts before it
            var echoes = new NumberCheck { Key = "doubled", Name = CheckNames[1] };
            foreach (var s in sheets)
            {
                string echo = Doubled(s, ctx);
                if (echo == null) continue;
                echoes.Ok = false; echoes.Sheets.Add(s);
                if (echoes.Line.Length == 0) echoes.Line = echo;
            }
            bool handMode = ctx != null && ctx.Nm != null && ctx.Nm.ByHand;
            if (echoes.Ok) echoes.Line = handMode ? "No number repeats the part before it" : "No serial repeats the parts before it";
            else
            {
                // The sheet count is put in front of the first sheet's message only when more than
                // one sheet repeats.
                if (echoes.Sheets.Count > 1) echoes.Line = echoes.Sheets.Count + " sheets: " + echoes.Line;
                echoes.Act = "Show Them ›";
            }
            outc.Add(echoes);

            // every sheet has a number typed (hand numbering only)
            if (handMode)
            {
                var typed = new NumberCheck { Key = "value", Name = TypedCheckName };
                // When handMode is true, ctx and ctx.Nm are both already known to be non-null, so
                // reading ctx.Nm here is safe.
                foreach (var s in sheets) if (TypedNumber(s, ctx.Nm) == null) { typed.Ok = false; typed.Sheets.Add(s); }
                typed.Line = typed.Ok ? "Every sheet has a number typed" : typed.Sheets.Count + " empty";
                if (!typed.Ok) { typed.Act = FillFromRecipeAct; typed.To = "fill"; }
                outc.Add(typed);
            }

            // 3 · every part of the plan is filled
            var parts = new NumberCheck { Key = "value", Name = CheckNames[2] };
            var parmless = EmptyParts(sheets, ctx);
            var codeless = new List<string>();
            foreach (var s in sheets) if (MissingPart(s, ctx) != null)
            {
                parts.Ok = false; parts.Sheets.Add(s);
                string cat = CatOf(s, ctx != null ? ctx.DwgCat : null);
                string wanted = string.IsNullOrEmpty(cat) ? "?" : cat;
                // The message lists categories rather than plan parts. A sheet with no category
                // code is listed as "?", and each category appears once.
                if (!codeless.Contains(wanted)) codeless.Add(wanted);   // name the category, not the plan part
            }
            // A plan part that prints nothing on some sheet fails the check even when every sheet
            // has its category code.
            if (parmless.Count > 0) parts.Ok = false;
            if (parts.Ok) parts.Line = "Every part prints on every sheet";
            else
            {
                var lines = new List<string>();
                if (parmless.Count > 0) lines.Add(EmptyPartsLine(parmless));
                if (codeless.Count > 0) lines.Add(string.Join(" and ", codeless) + (codeless.Count == 1 ? " has" : " have") + " no category code · " + parts.Sheets.Count + (parts.Sheets.Count == 1 ? " sheet has" : " sheets have") + " no number yet");
                parts.Line = string.Join(" · ", lines);
                parts.Act = "Give Them One ›";
                // The action goes to the project settings when a project value is missing, and to
                // the category codes otherwise. Missing project values take priority.
                parts.To = parmless.Count > 0 ? "project" : "codes";
            }
            // a hand-typed number forgoes the part list
            if (!handMode) outc.Add(parts);

            // 4 · the longest number fits its cell
            var fits = new NumberCheck { Key = "fits", Name = CheckNames[3] };
            int longest = 0;
            // The longest length is measured even when there is no title block, so the panel can
            // show how much room a future cell needs.
            foreach (var s in sheets) longest = Math.Max(longest, NumberFor(s, ctx).Length);
            // A cell width of 0 or less means there is no title block, so the fit check stays Ok
            // and names no sheets.
            if (cellChars <= 0)
                fits.Line = "No title block yet: " + longest + " characters at the longest";
            else
            {
                foreach (var s in sheets) if (NumberFor(s, ctx).Length > cellChars) { fits.Ok = false; fits.Sheets.Add(s); }
                fits.Line = longest + " of " + cellChars + " characters in the cell";
                if (!fits.Ok) { fits.Line += " · " + fits.Sheets.Count + (fits.Sheets.Count == 1 ? " sheet is" : " sheets are") + " too long"; fits.Act = "Open the Numbers…"; }
            }
            outc.Add(fits);
            return outc;
        }

        /// <summary>Required parts of the number plan that print nothing on at least one sheet. Text, category
        /// and sequence parts are never counted; with no sheets a stand-in sheet is read.</summary>
        public static List<string> EmptyParts(List<ProjectSheet> sheets, Ctx ctx)
        {
            var outp = new List<string>();
            if (ctx == null || ctx.Nm == null || ctx.Nm.Title == null || ctx.Nm.ByHand) return outp;
            bool real = sheets != null && sheets.Count > 0;
            var pool = real ? sheets : new List<ProjectSheet> { StandIn() };
            foreach (var sg in ctx.Nm.Title)
            {
                if (sg == null || sg.Opt) continue;
                if (sg.K == "text" || sg.K == "category" || sg.K == "sequence") continue;
                if (!real && sg.K == "drawing") continue;   // a stand-in sheet has no drawing
                bool empty = false;
                foreach (var s in pool)
                {
                    // A sheet with a typed number never makes a part count as empty, because its
                    // parts do not print.
                    if (TypedNumber(s, ctx.Nm) != null) continue;   // a typed number is taken whole
                    // A part that throws while being read is treated as printing nothing, so a
                    // single failing part cannot stop the whole check.
                    string v; try { v = SegText(sg, s, ctx) ?? ""; } catch { v = ""; }
                    if (v.Trim().Length == 0) { empty = true; break; }
                }
                string name = PartName(sg);
                // Two parts of the same kind share one display name, so the name is listed only
                // once.
                if (empty && !outp.Contains(name)) outp.Add(name);
            }
            return outp;
        }

        /// <summary>reads an EmptyParts list into its words; empty in, empty out so a caller skips the punctuation too</summary>
        public static string EmptyPartsLine(List<string> parts)
        {
            if (parts == null || parts.Count == 0) return "";
            // For example, three parts "Client", "Stage" and "Zone" read as "Client, Stage and
            // Zone have no value".
            return (parts.Count == 1 ? parts[0] : string.Join(", ", parts.Take(parts.Count - 1)) + " and "
                    + parts[parts.Count - 1]) + (parts.Count == 1 ? " has" : " have") + " no value";
        }

        /// <summary>how many characters the number cell of the current title block can take. 0 means there is no title block yet</summary>
        public static int NumberCellChars()
        {
            try
            {
                var t = TitleBlocks.TbStore.Current();
                if (t == null) return 0;
                var lay = TitleBlocks.TbReflow.Lay(t, "A1");
                var info = TitleBlocks.TbDraw.Of(t, lay, 1);
                foreach (var a in info.Attrs)
                {
                    if (a == null || a.Field == null || a.H <= 0 || a.Width <= 0) continue;
                    var br = t.Bricks.FirstOrDefault(x => x.Id == a.Field.BrickId);
                    // Only the first attribute bound to a number brick is measured. Other fields
                    // are ignored.
                    if (br == null || br.Kind != "number") continue;
                    // A character is taken to be about 0.7 of the text height wide. For example, a
                    // 60-wide cell with 2.5-high text fits floor(60 / 1.75) = 34 characters. At
                    // least 1 is always returned.
                    return Math.Max(1, (int)Math.Floor(a.Width / (a.H * 0.7)));
                }
            }
            catch (Exception ex) { Fault.Note("SheetSet.NumberCellChars", ex); }
            return 0;
        }

        /// <summary>the name a part of the number plan is shown by</summary>
        public static string PartName(Seg sg)
        {
            if (sg == null) return "";
            switch (sg.K)
            {
                case "project":   return TitleCase.Of(ProjectFieldName(sg.F));
                case "category":  return "Category";
                case "level":     return "Level";
                case "sequence":  return "Serial";
                case "stage":     return "Stage";
                case "drawing":   return "Area";
                case "cut":       return "Cut";
                case "zone":      return "Zone";
                case "date":      return "Date";
                case "number":    return string.IsNullOrEmpty(sg.From) ? "Their Number" : "Their Number From " + TitleCase.Of(sg.From);
                case "plan":      return "Plan Name";
                default:          return "Text";
            }
        }

        /// <summary>
        /// The parts ADD PART can offer — every structured part the recipe has
        /// not already got, plus a free piece of text. Each carries what its
        /// current settings print. Label parts (Cut, Zone, number-from-discipline,
        /// number) are offered only for a label.
        /// </summary>
        public static List<PartChoice> PartsToAdd(List<Seg> L, ProjectSheet s, Ctx ctx, bool label)
        {
            var kinds = new List<Seg>();
            foreach (var f in ProjectFields) kinds.Add(new Seg { K = "project", F = f });
            kinds.Add(new Seg { K = "category" });
            kinds.Add(new Seg { K = "level" });
            kinds.Add(new Seg { K = "sequence", Scope = "catlevel", Pad = 2 });
            kinds.Add(new Seg { K = "stage" });
            kinds.Add(new Seg { K = "drawing" });
            kinds.Add(new Seg { K = "date" });
            if (label)
            {
                kinds.Add(new Seg { K = "cut", Pad = 3, Per = "plan" });
                kinds.Add(new Seg { K = "zone" });
                kinds.Add(new Seg { K = "number", From = "discipline" });
                kinds.Add(new Seg { K = "number" });
            }
            var outp = new List<PartChoice>();
            foreach (var kind in kinds)
            {
                // A project part counts as already present only when its field matches. A number
                // part counts as present only when its source matches, so the plain and discipline
                // number parts can both be offered.
                if (L != null && L.Any(x => x != null && x.K == kind.K &&
                        (kind.K != "project" || string.Equals(x.F, kind.F, StringComparison.OrdinalIgnoreCase)) &&
                        (kind.K != "number" || string.Equals(x.From ?? "", kind.From ?? "", StringComparison.OrdinalIgnoreCase)))) continue;
                string prints = "";
                // A part whose preview fails still appears in the list with an empty preview.
                try { prints = ctx != null ? SegText(kind, s, ctx) : ""; } catch (Exception ex) { Fault.Note("SheetSet.PartsToAdd", ex); }
                outp.Add(new PartChoice { Name = PartName(kind), Seg = kind, Prints = prints });
            }
            // Free text is always offered, even when the recipe already has text, and it begins as
            // a single dash.
            outp.Add(new PartChoice { Name = "Text", Seg = new Seg { K = "text", V = "-" }, Prints = "-" });
            return outp;
        }

        /// <summary>number of pieces two numbering settings disagree on</summary>
        public static int PartsDiffer(Naming a, Naming b)
        {
            if (a == null || b == null) return 0;
            int n = Diff(a.Title, b.Title) + Diff(a.Match, b.Match);
            // A null revision placement counts as "A", which is also the fallback RevTabOf gives
            // for any value it does not know.
            if ((a.RevTab ?? "A") != (b.RevTab ?? "A")) n++;
            return n;
        }
        private static int Diff(List<Seg> a, List<Seg> b)
        {
            a = a ?? new List<Seg>(); b = b ?? new List<Seg>();
            // Each extra part in the longer list counts as one difference, on top of the
            // position-by-position mismatches.
            int d = Math.Abs(a.Count - b.Count);
            for (int i = 0; i < Math.Min(a.Count, b.Count); i++) if (SegKey(a[i]) != SegKey(b[i])) d++;
            return d;
        }
        public static string SegKey(Seg s)
        {
            if (s == null) return "";
            // Scope and pad are compared only for sequence parts, and the field only for project
            // parts. Changes to those fields on other parts do not count.
            return s.K + "|" + s.V + "|" + (s.K == "project" ? s.F : "") + "|" + (s.K == "sequence" ? s.Scope + s.Pad.ToString(CultureInfo.InvariantCulture) : "") + "|" + (s.Opt ? "o" : "") + "|" + s.From;
        }
        public static Naming CopyNaming(Naming nm)
        {
            if (nm == null) return new Naming();
            // The copy goes through JSON and back, so it shares no lists with the source. Saved is
            // carried over by hand after the round trip.
            var c = NamingFrom(Json.Parse(NamingJson(nm, true)));
            c.Saved = nm.Saved;
            return c;
        }

        // ------- the shared office standard -------
        /// <summary>
        /// The office's saved standard — one naming recipe and its category
        /// list, shared by every project. Null until something is saved.
        /// Cached by its raw setting text so it is not parsed on every call.
        /// </summary>
        public static OfficeStd LoadOffice()
        {
            try
            {
                string raw = Db.GetSetting(OfficeKey);
                // A blank setting clears the cache as well, so a later save is never hidden by an
                // old parsed value.
                if (string.IsNullOrWhiteSpace(raw)) { _offRaw = null; _off = null; return null; }
                // The parsed standard is reused only while the stored text is unchanged character
                // for character. Any edit to the setting forces a new parse.
                if (string.Equals(raw, _offRaw, StringComparison.Ordinal) && _off != null) return _off;
                var j = Json.Parse(raw);
                var o = new OfficeStd { Name = Sv(j, "name", "Office Standard"), Saved = Sv(j, "saved", "") };
                o.Nm = NamingFrom(j["naming"]);
                var cats = j["cats"];
                if (cats != null && cats.Items != null)
                    foreach (var c in cats.Items)
                        if (c.Items != null && c.Items.Count >= 2)
                            o.Cats.Add(new[] { c.Items[0].AsString ?? "", c.Items[1].AsString ?? "", c.Items.Count >= 3 ? (c.Items[2].AsString ?? "") : "" });
                _offRaw = raw; _off = o;
                return o;
            }
            catch (Exception ex) { Fault.Note("SheetSet.LoadOffice", ex); return null; }
        }

        public static void SaveOffice(string name, Naming nm, Cats c)
        {
            if (nm == null || c == null) return;
            var sb = new StringBuilder("{");
            Json.Prop(sb, "name", string.IsNullOrWhiteSpace(name) ? "Office Standard" : name.Trim(), true);
            // Each full save stamps today's date. SaveOfficeIssueWords keeps the existing date
            // instead.
            Json.Prop(sb, "saved", Iso.Today(), true);
            sb.Append("\"naming\":").Append(NamingJson(nm, false)).Append(',');
            sb.Append("\"cats\":[");
            bool first = true;
            foreach (var v in c.All())
            {
                string code = c.Code(v);
                if (code == "??") code = "";   // a "no code recorded" stand-in never joins the office list
                c.Plans.TryGetValue(v, out string pl);
                if (!first) sb.Append(',');
                first = false;
                sb.Append('['); Json.Str(sb, v); sb.Append(','); Json.Str(sb, code); sb.Append(','); Json.Str(sb, pl ?? ""); sb.Append(']');
            }
            sb.Append("]}");
            Db.SetSetting(OfficeKey, sb.ToString());
        }

        /// <summary>Save just the issue words and issue code to the office naming. Unlike SaveOffice, this keeps the
        /// current office naming and categories and only replaces the issue words and code.</summary>
        public static void SaveOfficeIssueWords(IDictionary<string, string> status, bool code)
        {
            var o = LoadOffice();                      // preserve the office's naming; start from it
            if (o == null)
            {
                // a stored standard that could not be read is left as it is rather than overwritten,
                // and the caller is told the words were not saved
                if (!string.IsNullOrWhiteSpace(Db.GetSetting(OfficeKey)))
                    throw new InvalidOperationException("the office standard could not be read, so it was left as it is");
                o = new OfficeStd();
            }
            var merged = CopyNaming(o.Nm);             // then put the issue words on top
            merged.IssueStatus = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Blank issue words are dropped and the rest are trimmed. The map is rebuilt, not
            // merged, so words not passed in are removed.
            if (status != null) foreach (var p in status) if (!string.IsNullOrWhiteSpace(p.Value)) merged.IssueStatus[p.Key] = p.Value.Trim();
            merged.IssueCode = code ? "on" : "off";
            var sb = new StringBuilder("{");
            Json.Prop(sb, "name", string.IsNullOrWhiteSpace(o.Name) ? "Office Standard" : o.Name.Trim(), true);
            // The existing saved date is kept, and today's date is used only when none was
            // recorded.
            Json.Prop(sb, "saved", string.IsNullOrEmpty(o.Saved) ? Iso.Today() : o.Saved, true);
            sb.Append("\"naming\":").Append(NamingJson(merged, false)).Append(',');
            sb.Append("\"cats\":[");
            bool first = true;
            foreach (var pv in o.Cats)
            {
                if (!first) sb.Append(',');
                first = false;
                sb.Append('['); Json.Str(sb, pv[0]); sb.Append(','); Json.Str(sb, pv[1]); sb.Append(','); Json.Str(sb, pv.Length > 2 ? pv[2] : ""); sb.Append(']');
            }
            sb.Append("]}");
            Db.SetSetting(OfficeKey, sb.ToString());
        }

        public static string CopiedFrom()
        {
            try { return Db.GetSetting(FromKey) ?? ""; } catch { return ""; }
        }

        public static void MarkCopied(string from)
        {
            // Only the first copy is recorded, so later calls never overwrite where the settings
            // came from.
            if (CopiedFrom().Length > 0) return;   // copied once, stays copied
            Db.SetSetting(FromKey, from + " · copied " + Iso.Today());
        }

        // ------- layouts & folding -------
        /// <summary>A layout belongs to the job's sheet set only if it is a printed
        /// sheet (it carries a title block). Model space never joins.</summary>
        public static bool LayoutJoinsSet(string layout, DrawingFacts facts) => LayoutJoinsSet(layout, facts, OfficeTitleBlockName());
        /// <summary>the name form of LayoutJoinsSet, for callers that already hold the title-block name</summary>
        public static bool LayoutJoinsSet(string layout, DrawingFacts facts, string titleBlock)
        {
            if (string.IsNullOrWhiteSpace(layout)) return false;
            // Model space is excluded by name, whatever blocks it holds.
            if (string.Equals(layout.Trim(), "Model", StringComparison.OrdinalIgnoreCase)) return false;
            return CarriesTitleBlock(layout, facts, titleBlock) != null;
        }

        /// <summary>how the layout is known to carry a title block — by the suite's own block, by the office
        /// title block's name, or by a frame with at least two attributes that covers the paper; null when it
        /// carries none.</summary>
        public static string CarriesTitleBlock(string layout, DrawingFacts facts, string titleBlock)
        {
            if (facts == null || facts.LayoutBlocks == null || string.IsNullOrWhiteSpace(layout)) return null;
            List<PaperBlock> blocks;
            if (!facts.LayoutBlocks.TryGetValue(layout.Trim(), out blocks) || blocks == null) return null;
            // The checks run from the strongest evidence to the weakest. The suite's own block
            // wins even if a named or frame block is also on the layout.
            foreach (var b in blocks) if (b != null && b.Suite) return "by the suite's title block";
            if (!string.IsNullOrWhiteSpace(titleBlock)) foreach (var b in blocks) if (b != null && string.Equals((b.Name ?? "").Trim(), titleBlock.Trim(), StringComparison.OrdinalIgnoreCase)) return "by name";
            // A frame counts only if it has at least two attributes and also covers the paper, so
            // a plain border rectangle does not join.
            foreach (var b in blocks) if (b != null && b.Attrs >= 2 && b.CoversPaper) return "by its frame";
            return null;
        }

        /// <summary>
        /// True when a box covers the paper it was measured on: its longer side
        /// spans at least CoverShare of the paper's longer side and its shorter
        /// side at least CoverShare of the paper's shorter side.
        /// </summary>
        public static bool Covers(double boxW, double boxH, double paperW, double paperH)
        {
            // Written as !(x > 0), these tests also reject NaN sizes, which a plain x <= 0 test
            // would let through.
            if (!(boxW > 0) || !(boxH > 0) || !(paperW > 0) || !(paperH > 0)) return false;
            double longSide = Math.Max(boxW, boxH), shortSide = Math.Min(boxW, boxH);
            double paperLong = Math.Max(paperW, paperH), paperShort = Math.Min(paperW, paperH);
            return longSide >= CoverShare * paperLong && shortSide >= CoverShare * paperShort;
        }

        /// <summary>the office's standard title block name, for layout block matching — null if none</summary>
        public static string OfficeTitleBlockName()
        {
            try { var kp = LoadKeyPlan(); return kp != null ? kp.TitleBlock : null; }
            catch (Exception ex) { Fault.Note("SheetSet.OfficeTitleBlockName", ex); return null; }
        }

        /// <summary>
        /// Fold a set of layouts into the job's sheet set. By default a layout
        /// with no title block does not join; byHand joins every layout but
        /// Model. When any sheet joined, the job is settled. Returns how many
        /// joined.
        /// </summary>
        public static int JoinLayouts(Project p, string path, IList<string> layouts, DrawingFacts facts, bool byHand = false)
        {
            if (p == null || layouts == null || string.IsNullOrWhiteSpace(path)) return 0;
            if (!HoldsSheets(path)) return 0;
            // In byHand mode the title-block name is never loaded, since every layout except Model
            // joins anyway.
            int joined = 0; string tb = byHand ? null : OfficeTitleBlockName();
            foreach (var layout in layouts)
            {
                if (byHand ? (string.IsNullOrWhiteSpace(layout) || string.Equals(layout.Trim(), "Model", StringComparison.OrdinalIgnoreCase)) : !LayoutJoinsSet(layout, facts, tb)) continue;
                // Only sheets the database reports as newly added are counted, so a layout that is
                // already in the set adds nothing.
                if (Db.AddSheet(p.Id, path, layout, "", layout)) joined++;
            }
            // new sheets arrive with no number; settle the whole set on the way in
            if (joined > 0)
                try { SettleJob(p); }
                catch (Exception ex) { Fault.Note("SheetSet.JoinLayouts — the new sheets were not numbered yet", ex); }
            return joined;
        }

        // ------- the engine -------
        public static bool JobHasSerials()
        {
            try { return Db.GetSetting(SerialsKey) == "1"; } catch { return false; }
        }

        /// <summary>The context every check reads, assembled once from the
        /// project.</summary>
        public static Ctx CtxFor(Project p, List<ProjectSheet> set, List<ProjectDrawing> dwgs)
        {
            dwgs = dwgs ?? (p != null ? Db.GetProjectDrawings(p.Id) : new List<ProjectDrawing>());
            return new Ctx { P = p, Cats = LoadCats(), Kp = LoadKeyPlan(), Nm = LoadNaming(),
                Sheets = set ?? new List<ProjectSheet>(), DwgCat = DrawingCats(dwgs),
                Stage = p != null ? Db.CurrentStage(p.Id) : "", Serials = JobHasSerials() };
        }

        /// <summary>
        /// The scope of the first sequence part of the title, or "set" when
        /// there is none or it names no scope.
        /// </summary>
        public static string SeqScope(Naming nm)
        {
            // Only the first sequence part decides the scope. The loop returns on its first pass.
            if (nm != null) foreach (int i in SeqIndexes(nm.Title)) { var sg = nm.Title[i]; return string.IsNullOrEmpty(sg.Scope) ? "set" : sg.Scope; }
            return "set";
        }

        /// <summary>the key a sheet's numbering is counted by under the named scope</summary>
        public static string ScopeKey(ProjectSheet s, string scope, Ctx ctx)
        {
            if (s == null) return "";
            var dwgCat = ctx != null ? ctx.DwgCat : null;
            switch (scope ?? "set")
            {
                case "category":  return CatOf(s, dwgCat).ToUpperInvariant();
                // Category and level are upper-cased, so keys differing only in case are counted
                // together. An example key is "PLANTING|L2".
                case "catlevel":  return CatOf(s, dwgCat).ToUpperInvariant() + "|" + LevelOf(s, ctx).ToUpperInvariant();
                case "drawing":   return (s.Path ?? "").ToUpperInvariant();
                // The "set" scope and any scope name not listed here give an empty key, so every
                // sheet is counted together.
                default:          return "";
            }
        }

        /// <summary>a sheet that has been given a rev is issued</summary>
        public static bool IsIssued(ProjectSheet s) => s != null && !string.IsNullOrWhiteSpace(s.Rev);
        public static bool IsOut(ProjectSheet s) => s != null && string.Equals(s.Status, "out", StringComparison.OrdinalIgnoreCase);

        /// <summary>the serial inside a number string, or 0 if there is none</summary>
        public static int SerialOf(string number)
        {
            return NumberOf(new ProjectSheet { Number = number });
        }

        /// <summary>the highest serial among the other sheets counted in the same
        /// scope as this sheet, including the serials of their issued numbers.</summary>
        public static int HighWater(IEnumerable<ProjectSheet> all, ProjectSheet s, Ctx ctx)
        {
            int high = 0;
            if (all == null) return 0;
            string scope = SeqScope(ctx != null ? ctx.Nm : null);
            string mine = ScopeKey(s, scope, ctx);
            foreach (var o in all)
            {
                if (o == null || o == s) continue;
                // A different object with the same non-null id is the same sheet, for example one
                // loaded again, so it is skipped as well.
                if (s != null && o.Id == s.Id && o.Id != null) continue;
                if (ScopeKey(o, scope, ctx) != mine) continue;
                high = Math.Max(high, SerialFor(o, ctx));
                // Issued numbers raise the high water too, so a new serial never reuses one that
                // has already printed on an issue.
                if (IsIssued(o)) high = Math.Max(high, SerialOfText(o.IssuedNumber, o, ctx));
            }
            return high;
        }
    }
}
