using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core {

    /// <summary>Sheet-set naming: the segment patterns that compose each sheet's number, title and tab, and the set.json form of the settings.</summary>
    public static partial class SheetSet {

        // ── the set.json form of the naming settings.

        /// <summary>The naming settings as JSON — the job's own maps (fields, drawings, kept, typed) only when withJob.</summary>
        internal static string NamingJson(Naming nm, bool withJob) {
            StringBuilder sb = new StringBuilder("{");
            sb.Append("\"title\":"); SegsJson(sb, nm.Title);
            sb.Append(','); sb.Append("\"words\":"); SegsJson(sb, nm.Words);
            sb.Append(','); sb.Append("\"match\":"); SegsJson(sb, nm.Match);
            // The mm value is written through Num, which appends its own trailing comma, so no
            // separator goes before the mineOut key that follows.
            sb.Append(','); Num(sb, "mm", nm.MatchMm);
            sb.Append("\"mineOut\":").Append(nm.MineOut ? "true" : "false").Append(',');
            sb.Append("\"fields\":{");
            bool first = true;
            // Without withJob the fields, dwg, kept and typed objects are still written, but
            // empty. A reader of set.json therefore always finds every key.
            if (withJob) foreach (KeyValuePair<string, string> kv in nm.Fields) {
                if (!first) sb.Append(',');
                first = false; Json.Str(sb, kv.Key); sb.Append(':'); Json.Str(sb, kv.Value ?? "");
            }
            sb.Append("},\"dwg\":{");
            first = true;
            if (withJob) foreach (KeyValuePair<string, string> kv in nm.DwgCodes) {
                if (!first) sb.Append(',');
                first = false; Json.Str(sb, kv.Key); sb.Append(':'); Json.Str(sb, kv.Value ?? "");
            }
            sb.Append("},");
            // Absent settings are written as their defaults ("00", "stage+letter", "own",
            // "numbers"), so reading this text back yields values rather than nulls.
            Json.Prop(sb, "level", nm.LevelDefault ?? "00", true);
            Json.Prop(sb, "rev", nm.RevStyle ?? "stage+letter", true);
            // Any value other than "set" is written as "own", so only those two values are ever
            // stored.
            Json.Prop(sb, "letters", nm.Letters == "set" ? "set" : "own", true);
            Json.Prop(sb, "revtab", RevTabOf(nm.RevTab), true);
            Json.Prop(sb, "issue", nm.IssuePattern ?? "", true);
            Json.Prop(sb, "firstcon", nm.IssueFirstCon == "letters" ? "letters" : "numbers", true);
            sb.Append("\"status\":{");
            first = true;
            foreach (KeyValuePair<string, string> kv in nm.IssueStatus) {
                if (!first) sb.Append(',');
                first = false; Json.Str(sb, kv.Key); sb.Append(':'); Json.Str(sb, kv.Value ?? "");
            }
            sb.Append("},");
            // statuscode is written only for "on" or "off". Any other value leaves the key out
            // altogether.
            if (nm.IssueCode == "on" || nm.IssueCode == "off") Json.Prop(sb, "statuscode", nm.IssueCode, true);
            sb.Append("\"kept\":{");
            first = true;
            if (withJob) foreach (KeyValuePair<string, string> kv in nm.Kept) {
                if (!first) sb.Append(',');
                first = false; Json.Str(sb, kv.Key); sb.Append(':'); Json.Str(sb, kv.Value ?? "");
            }
            sb.Append("},");
            sb.Append("\"typed\":{");
            first = true;
            if (withJob) foreach (KeyValuePair<string, string> kv in nm.Typed) {
                if (!first) sb.Append(',');
                first = false; Json.Str(sb, kv.Key); sb.Append(':'); Json.Str(sb, kv.Value ?? "");
            }
            sb.Append("},");
            // byhand is job state: it is written only with withJob, and only when set.
            if (withJob && nm.ByHand) Json.Prop(sb, "byhand", "1", true);
            sb.Append("\"stages\":{");
            first = true;
            foreach (KeyValuePair<string, string> kv in nm.StageCodes) {
                if (!first) sb.Append(',');
                first = false; Json.Str(sb, kv.Key); sb.Append(':'); Json.Str(sb, kv.Value ?? "");
            }
            sb.Append("}}");
            return sb.ToString();
        }

        private static void SegsJson(StringBuilder sb, List<Seg> L) {
            sb.Append('[');
            for (int i = 0; i < L.Count; i++) {
                if (i > 0) sb.Append(',');
                sb.Append('{');
                // Null segment fields fall back to the same defaults PatternText and SegText
                // assume: text, code, set, plan.
                Json.Prop(sb, "k", L[i].K ?? "text", true);
                Json.Prop(sb, "v", L[i].V ?? "", true);
                Json.Prop(sb, "f", L[i].F ?? "code", true);
                Json.Prop(sb, "scope", L[i].Scope ?? "set", true);
                Json.PropNum(sb, "pad", L[i].Pad, true);
                if (L[i].Opt) Json.Prop(sb, "opt", "1", true);
                if (!string.IsNullOrEmpty(L[i].From)) Json.Prop(sb, "from", L[i].From, true);
                Json.Prop(sb, "per", L[i].Per ?? "plan", false);
                sb.Append('}');
            }
            sb.Append(']');
        }

        // ── the TEXT SYNTAX the form edits — `[code] [DISCIPLINE] [SEQ/category]` ──

        /// <summary>A pattern, the way the form shows it to edit it.</summary>
        public static string PatternText(List<Seg> L) {
            StringBuilder sb = new StringBuilder();
            // A null list yields an empty pattern, not an exception.
            if (L == null) return "";
            foreach (Seg s in L) {
                switch (s.K) {
                    case "text": sb.Append(s.V ?? ""); break;
                    case "project": sb.Append('[').Append(s.F ?? "code").Append(']'); break;
                    // Set scope (or no scope) prints as plain [SEQ]; any other scope prints as,
                    // for example, [SEQ/category].
                    case "sequence": sb.Append("[SEQ").Append(s.Scope == "set" || string.IsNullOrEmpty(s.Scope) ? "" : "/" + s.Scope).Append(']'); break;
                    // Every other kind prints as its upper-cased name, for example level becomes
                    // [LEVEL].
                    default: sb.Append('[').Append((s.K ?? "").ToUpperInvariant()).Append(']'); break;
                }
            }
            return sb.ToString();
        }

        /// <summary>A stage's code, or nothing — never the stage's name.</summary>
        public static string StageCode(Ctx ctx) {
            if (ctx == null || ctx.Nm == null || string.IsNullOrEmpty(ctx.Stage)) return "";
            string code;
            // A stage with no code entry prints nothing, never the stage's name.
            return ctx.Nm.StageCodes.TryGetValue(ctx.Stage, out code) ? code ?? "" : "";
        }

        /// <summary>One sheet's revision as it PRINTS — its own letter beside its own stage's code.</summary>
        public static string RevText(string letter, Ctx ctx) {
            string style = ctx == null || ctx.Nm == null ? "" : ctx.Nm.RevStyle ?? "";
            return SheetRevs.Print(letter, StageCode(ctx), style);
        }

        /// <summary>A sheet's current revision as it prints — its own stage when it carries one, else the set's stage.</summary>
        public static string RevTextOf(ProjectSheet s, Ctx ctx) {
            if (s == null || string.IsNullOrWhiteSpace(s.Rev)) return "";
            string style = ctx == null || ctx.Nm == null ? "" : ctx.Nm.RevStyle ?? "";
            // A sheet's own RevStage wins even when it is an empty string; only a null RevStage
            // falls back to the set's stage.
            return SheetRevs.Print(s.Rev, s.RevStage ?? StageCode(ctx), style);
        }

        /// <summary>One segment's text for a sheet — '' when a segment can't resolve.</summary>
        public static string SegText(Seg sg, ProjectSheet s, Ctx ctx) {
            if (sg == null) return "";
            switch (sg.K) {
                case "text": return sg.V ?? "";
                case "plan": return ctx.Cats == null ? "" : ctx.Cats.PlanName(CatOf(s, ctx.DwgCat));
                case "project": {
                    string f = (sg.F ?? "code").ToLowerInvariant();
                    if (f == "code") return ctx.P == null ? "" : ctx.P.Code ?? "";
                    // A client typed into the job's fields overrides the project's client. An
                    // empty typed value does not.
                    if (f == "client") { string cv; if (ctx.Nm != null && ctx.Nm.Fields.TryGetValue("client", out cv) && !string.IsNullOrEmpty(cv)) return cv; return ctx.P == null ? "" : ctx.P.Client ?? ""; }
                    // Any other field name is looked up in the job's fields. Only site has a
                    // project fallback; an unknown field prints "".
                    string val; if (ctx.Nm != null && ctx.Nm.Fields.TryGetValue(f, out val) && !string.IsNullOrEmpty(val)) return val;
                    if (f == "site") return ctx.P == null ? "" : ctx.P.Location ?? "";
                    return "";
                }
                case "drawing": {
                    string src = AreaSource(s, ctx);
                    // a drawing with its own code prints the code, else its file name
                    if (ctx.Nm != null && src.Length > 0 && ctx.Nm.DwgCodes.TryGetValue(src, out string c) && !string.IsNullOrEmpty(c)) return c;
                    return src.Length == 0 ? "" : System.IO.Path.GetFileNameWithoutExtension(src);
                }
                // A blank level on the sheet falls back to the naming's default level, which is
                // "00" when written by NamingJson.
                case "level": return s == null || string.IsNullOrWhiteSpace(s.Level) ? ctx.Nm == null ? "" : ctx.Nm.LevelDefault ?? "" : s.Level.Trim();
                case "stage": return StageCode(ctx);
                // With no categories the category prints "??", not "", so the gap stays visible in
                // the number.
                case "category": return ctx.Cats == null ? "??" : ctx.Cats.Code(CatOf(s, ctx.DwgCat));
                case "sequence": {
                    int n = SeqOf(s, sg.Scope, ctx);
                    // The pad is clamped to 1..6 digits. Serial 7 with pad 3 prints "007"; a pad
                    // of 0 prints "7". A non-positive count prints nothing.
                    return n <= 0 ? "" : n.ToString("D" + Math.Max(1, Math.Min(6, sg.Pad)), CultureInfo.InvariantCulture);
                }
                case "cut": {
                    if (s == null) return "";
                    if (s.Cut <= 0) return "";
                    // Per-zone cuts always print two digits, for example 3 prints "03".
                    if (sg.Per == "zone") return CutInZone(ctx.Kp, s.Cut).ToString("D2", CultureInfo.InvariantCulture);
                    if (sg.F == "number") return s.Cut.ToString(CultureInfo.InvariantCulture);
                    string lbl = CutLabel(ctx.Kp, s.Cut); int v;
                    // A numeric cut label takes the segment's pad, so label "4" with pad 2 prints
                    // "04". Any other label prints as it stands.
                    if (int.TryParse(lbl, NumberStyles.Integer, CultureInfo.InvariantCulture, out v))
                        return v.ToString("D" + Math.Max(1, Math.Min(6, sg.Pad)), CultureInfo.InvariantCulture);
                    return lbl;   // a lettered cut reads as its letter
                }
                case "number": {
                    string nb = NeighbourNumber(s, ctx);
                    // With no From, or no neighbour number, the neighbour's number is printed
                    // unchanged.
                    if (nb.Length <= 0 || string.IsNullOrEmpty(sg.From) || ctx.Nm == null) return nb;
                    return CutFrom(nb, s, ctx, sg.From);
                }
                case "zone": return s == null || s.Cut <= 0 ? "" : ZoneOf(ctx.Kp, s.Cut);
                case "date": return Iso.Today();
            }
            return "";
        }

        /// <summary>The count a sheet's sequence segment prints at its own scope — the sheet's place among
        /// the numbered sheets that share its category, level or drawing; the serial itself at set scope.</summary>
        private static int SeqOf(ProjectSheet s, string scope, Ctx ctx) {
            if (s == null) return 0;
            int serial = SerialFor(s, ctx);
            // At set scope the count is the serial itself. Only category, catlevel and drawing
            // scopes count peers.
            if (string.IsNullOrEmpty(scope) || scope == "set") return serial;
            if (ctx.Serials) return serial;
            if (ctx.Sheets == null) return serial;
            List<ProjectSheet> peers = new List<ProjectSheet>();
            string cat = CatOf(s, ctx.DwgCat), lvl = LevelOf(s, ctx);
            foreach (ProjectSheet o in ctx.Sheets) {
                // Unnumbered sheets are never peers, so they never take up a place in the count.
                if (NumberOf(o) <= 0) continue;
                if ((scope == "category" || scope == "catlevel") && !string.Equals(CatOf(o, ctx.DwgCat), cat, StringComparison.OrdinalIgnoreCase)) continue;
                if (scope == "catlevel" && !string.Equals(LevelOf(o, ctx), lvl, StringComparison.OrdinalIgnoreCase)) continue;
                if (scope == "drawing" && !string.Equals(o.Path, s.Path, StringComparison.OrdinalIgnoreCase)) continue;
                peers.Add(o);
            }
            // Peers are ordered by their number's last digit run. For peers numbered 4, 9 and 12,
            // the sheet numbered 9 prints 2.
            peers.Sort(delegate (ProjectSheet a, ProjectSheet b) { return NumberOf(a).CompareTo(NumberOf(b)); });
            int idx = peers.IndexOf(s);
            // The sheet may be a copy rather than the listed object. In that case it is found
            // again by Id.
            if (idx < 0 && !string.IsNullOrEmpty(s.Id)) idx = peers.FindIndex(delegate (ProjectSheet x) { return x.Id == s.Id; });
            // A sheet not found among its peers falls back to its serial rather than printing 0.
            return idx >= 0 ? idx + 1 : serial;
        }

        // ── DOUBLED NUMBER — a number whose serial repeats what the parts before it already print.

        /// <summary>The index of a title's first sequence segment, or -1.</summary>
        public static int SeqIndex(List<Seg> title) {
            if (title == null) return -1;
            // Null entries in the title are skipped, never matched.
            for (int i = 0; i < title.Count; i++) if (title[i] != null && title[i].K == "sequence") return i;
            return -1;
        }

        /// <summary>Every sequence segment's index, LAST first — the LAST one is the serial.</summary>
        public static List<int> SeqIndexes(List<Seg> title) {
            List<int> ix = new List<int>();
            if (title == null) return ix;
            // Walking backwards puts the last sequence first, and Carried and Doubled test in that
            // order.
            for (int i = title.Count - 1; i >= 0; i--) if (title[i] != null && title[i].K == "sequence") ix.Add(i);
            return ix;
        }

        /// <summary>What the segments before a sequence print, back to the nearest separator,
        /// sequence, number or date.</summary>
        public static string PrintedBefore(List<Seg> title, int seq, ProjectSheet s, Ctx ctx) {
            // A sequence at index 0 has nothing before it, so nothing can be repeated.
            if (title == null || seq <= 0 || ctx == null) return "";
            string pre = "";
            for (int i = seq - 1; i >= 0; i--) {
                Seg sg = title[i];
                if (sg == null) continue;
                // Empty text segments are passed over; only non-empty text ends the run.
                if (sg.K == "text") { if ((sg.V ?? "").Length > 0) break; continue; }   // the separator — the designation's own parts end there
                if (sg.K == "sequence" || sg.K == "number" || sg.K == "date") break;
                // Segments are prepended, so the result reads in title order. For
                // [CATEGORY][LEVEL][SEQ] this gives category then level.
                pre = SegText(sg, s, ctx) + pre;
            }
            return pre;
        }

        private static string TrailingDigits(string number) {
            string t = (number ?? "").Trim();
            int e = t.Length;
            while (e > 0 && !char.IsDigit(t[e - 1])) e--;
            int s = e;
            while (s > 0 && char.IsDigit(t[s - 1])) s--;
            return t.Substring(s, e - s);
        }

        /// <summary>The serial a sheet's number carries — usually NumberOf, except where the trailing
        /// digits begin with what the parts before a sequence print.</summary>
        public static int SerialFor(ProjectSheet s, Ctx ctx) {
            int n = NumberOf(s);
            // An unnumbered sheet, or one with no naming, keeps NumberOf unchanged.
            return n <= 0 || ctx == null || ctx.Nm == null ? n : Carried(s.Number, s, ctx, n);
        }

        /// <summary>The serial a number text carries, read the same way as SerialFor for a sheet like the given one.</summary>
        public static int SerialOfText(string number, ProjectSheet like, Ctx ctx) {
            int n = SerialOf(number);
            return n <= 0 || ctx == null || ctx.Nm == null ? n : Carried(number, like, ctx, n);
        }

        private static bool CarriesParts(string digits, string pre, Seg seq, int pad) {
            // The digits must start with the prefix and keep at least one digit after it. With
            // prefix "12", "12" alone never counts, but "120" may.
            if (string.IsNullOrEmpty(pre) || digits == null || digits.Length < pre.Length + 1 || !digits.StartsWith(pre, StringComparison.Ordinal)) return false;
            string scope = seq == null ? "set" : seq.Scope ?? "set";
            // Category and catlevel serials restart inside the prefix, so any extra digit means
            // the prefix is carried.
            if (scope == "category" || scope == "catlevel") return true;
            // At other scopes the run must be longer than the pad. With pad 3, "1203" after prefix
            // "12" counts, but "120" does not.
            return digits.Length > pad;
        }

        private static int Carried(string number, ProjectSheet like, Ctx ctx, int n) {
            string digits = TrailingDigits(number);
            foreach (int seq in SeqIndexes(ctx.Nm.Title)) {
                // The pad is clamped 1..6 exactly as SegText clamps it, so the lengths compared
                // match what is printed.
                int pad = Math.Max(1, Math.Min(6, ctx.Nm.Title[seq].Pad));
                string pre = PrintedBefore(ctx.Nm.Title, seq, like, ctx);
                int got;
                // NumberStyles.None rejects signs and spaces. For "1203" with prefix "12", "03"
                // gives serial 3; a zero remainder falls through to the next sequence.
                if (CarriesParts(digits, pre, ctx.Nm.Title[seq], pad) && int.TryParse(digits.Substring(pre.Length), NumberStyles.None, CultureInfo.InvariantCulture, out got) && got > 0) return got;
            }
            return n;
        }

        /// <summary>Why a sheet's number is doubled, or null — its serial appears more than once,
        /// or repeats what the parts before it already print.</summary>
        public static string Doubled(ProjectSheet s, Ctx ctx) {
            if (s == null || ctx == null || ctx.Nm == null) return null;
            string typed = TypedNumber(s, ctx.Nm);                  // a typed number has its own test
            // A typed number is judged by TypedDoubled alone; pattern tests never apply to it.
            if (typed != null) return TypedDoubled(typed);
            if (ctx.Nm.ByHand) return null;                         // numbers typed by hand — no pattern to test
            List<int> seqs = SeqIndexes(ctx.Nm.Title);
            if (seqs.Count == 0) return null;
            string printed = NumberFor(s, ctx);
            if (seqs.Count > 1) {                                   // the serial printed SEVERAL TIMES
                List<string> names = new List<string>();
                // SeqIndexes is last-first, so walking it backwards lists the serials in title
                // order.
                for (int i = seqs.Count - 1; i >= 0; i--) names.Add(SegText(ctx.Nm.Title[seqs[i]], s, ctx));
                return printed + " is a doubled number: the Serial is in it " + seqs.Count + " times (" + string.Join(" and ", names.ToArray()) + ") · take one out in the Number's parts";
            }
            foreach (int seq in seqs) {
                Seg sg = ctx.Nm.Title[seq];
                int pad = Math.Max(1, Math.Min(6, sg.Pad));
                // This compares the serial as this sequence prints it with the prefix the earlier
                // segments print for the same sheet.
                string digits = SegText(sg, s, ctx), pre = PrintedBefore(ctx.Nm.Title, seq, s, ctx);   // digits = this sequence's own serial, in its own pad
                if (CarriesParts(digits, pre, sg, pad)) return printed + " is a doubled number: its serial " + digits + " repeats " + pre + ", which the parts before it print already";
            }
            return null;
        }

        // ── each sheet's level, each title, each written number. ─

        /// <summary>A sheet's level as the pattern reads it — its own carried level, or the project's.</summary>
        public static string LevelOf(ProjectSheet s, Ctx ctx) {
            return s != null && !string.IsNullOrWhiteSpace(s.Level) ? s.Level.Trim() : ctx == null || ctx.Nm == null ? "" : ctx.Nm.LevelDefault ?? "";
        }

        /// <summary>Whether the title, words or match pattern still lists a segment of this kind.</summary>
        public static bool UsesKind(Naming nm, string kind) {
            if (nm == null) return false;
            // UsesKind assumes nm.Title, Words and Match are non-null lists.
            foreach (Seg g in nm.Title) if (g.K == kind) return true;
            foreach (Seg g in nm.Words) if (g.K == kind) return true;
            foreach (Seg g in nm.Match) if (g.K == kind) return true;
            return false;
        }

        /// <summary>A sheet's number — the typed one, nothing when numbers are typed by hand, else the pattern's.</summary>
        public static string NumberFor(ProjectSheet s, Ctx ctx) {
            if (s == null || ctx == null || ctx.Nm == null) return "";
            string typed = TypedNumber(s, ctx.Nm);
            if (typed != null) return typed;
            if (ctx.Nm.ByHand) return "";
            return RecipeNumberFor(s, ctx);
        }

        /// <summary>The number the title pattern composes from a sheet's parts — an issued sheet's kept number first.</summary>
        public static string RecipeNumberFor(ProjectSheet s, Ctx ctx) {
            if (s == null || ctx == null || ctx.Nm == null || NumberOf(s) <= 0) return "";
            string kept;
            // An issued sheet keeps its stored number even when the pattern would now compose a
            // different one.
            if (IsIssued(s) && !string.IsNullOrEmpty(s.Id) && ctx.Nm.Kept.TryGetValue(s.Id, out kept) && !string.IsNullOrEmpty(kept)) return kept;
            // An undeclared code yields "" rather than a number with a gap.
            if (MissingCode(s, ctx) != null) return "";          // no code declared → no number
            return PrintParts(ctx.Nm.Title, 0, s, ctx);
        }

        /// <summary>A sheet's title — built from the words pattern for a cut sheet whose title follows the
        /// pattern; one the architect wrote is read, never rewritten.</summary>
        public static string TitleFor(ProjectSheet s, Ctx ctx) {
            if (s == null) return "";
            if (!s.TitlePattern || ctx == null || ctx.Nm == null || ctx.Cats == null) return (s.Title ?? "").Trim();
            // A pattern title is built only for cut categories. Other categories get "", which
            // TitleNeedsTyping reports.
            return !ctx.Cats.IsCut(CatOf(s, ctx.DwgCat)) ? "" : Words(ctx.Nm.Words, s, ctx);
        }

        /// <summary>A title's words, joined. A missing cut, zone or number drops the text before it back to the last kept segment.</summary>
        public static string Words(List<Seg> L, ProjectSheet s, Ctx ctx) {
            StringBuilder sb = new StringBuilder();
            // Only text segments leave keep where it is, so a missing join takes back every
            // separator written since the last kept value.
            int keep = 0;                                            // length after the last kept segment — a missing join falls back to it
            if (L != null) foreach (Seg sg in L) {
                string v = SegText(sg, s, ctx);
                if (sg.K == "text") sb.Append(v);
                else if (sg.K == "cut" || sg.K == "zone" || sg.K == "number") { if (v.Length == 0) { sb.Length = keep; continue; } sb.Append(v); keep = sb.Length; }
                else { sb.Append(v); keep = sb.Length; }
            }
            // The trim removes a separator left dangling at either end.
            return sb.ToString().Trim();
        }

        /// <summary>Whether a sheet's title follows the pattern although the pattern builds none for its category — it needs typing.</summary>
        public static bool TitleNeedsTyping(ProjectSheet s, Ctx ctx) {
            return s != null && s.TitlePattern && ctx != null && ctx.Cats != null && !ctx.Cats.IsCut(CatOf(s, ctx.DwgCat));
        }

        /// <summary>Whether a cut sheet's title was typed over the one the pattern would build.</summary>
        public static bool TitleTypedOver(ProjectSheet s, Ctx ctx) {
            return s != null && !s.TitlePattern && ctx != null && ctx.Cats != null && ctx.Cats.IsCut(CatOf(s, ctx.DwgCat));
        }

        /// <summary>Write one sheet's title — THAT ONE SHEET ONLY. Identical to the pattern → follow the pattern again; different → your words, on this sheet alone.</summary>
        public static void SetTitle(ProjectSheet s, string words, Ctx ctx) {
            if (s == null) return;
            string w = (words ?? "").Trim();
            // This throwaway copy forces TitlePattern on, so TitleFor renders the pattern title
            // instead of echoing the sheet's stored one.
            string pattern = TitleFor(new ProjectSheet { Path = s.Path, Discipline = s.Discipline, Cut = s.Cut, Level = s.Level, Number = s.Number, TitlePattern = true }, ctx);
            // Empty words, or words equal to the pattern, put the sheet back on the pattern. Any
            // other words become the sheet's own title.
            bool mine = w.Length > 0 && !string.Equals(w, pattern, StringComparison.Ordinal);
            s.TitlePattern = !mine;           // this sheet's own title follows the pattern, or it is his own
            s.TitleOwn = mine;
            s.Title = mine ? w : pattern;     // a pattern title IS its rendered text
        }

        /// <summary>Every sheet whose title a pattern still builds, conformed to it.</summary>
        public static List<ProjectSheet> StaleTitles(List<ProjectSheet> set, Ctx ctx) {
            List<ProjectSheet> changed = new List<ProjectSheet>();
            if (set == null) return changed;
            foreach (ProjectSheet s in set) {
                if (s == null || !s.TitlePattern) continue;     // an overridden title is the architect's sentence
                string want = TitleFor(s, ctx);
                // An empty rendering is never written over a stored title.
                if (want.Length == 0) continue;
                // Titles are rewritten in place and the changed sheets are returned for saving.
                if (!string.Equals(want, s.Title ?? "", StringComparison.Ordinal)) { s.Title = want; s.TitleOwn = false; changed.Add(s); }
            }
            return changed;
        }

        /// <summary>A sheet's layout tab name — its number, with its revision when the naming puts the revision on the tab.</summary>
        public static string TabFor(ProjectSheet s, Ctx ctx) {
            return RevOnTab(ctx) ? NumberWithRev(s, ctx) : NumberFor(s, ctx);
        }

        /// <summary>Every sheet whose tab reads otherwise and may be renamed.</summary>
        public static List<ProjectSheet> TabRenames(List<ProjectSheet> set, Ctx ctx) {
            List<ProjectSheet> changed = new List<ProjectSheet>();
            if (set == null) return changed;
            foreach (ProjectSheet s in set) {
                if (s == null || IsOut(s)) continue;             // placed objects are never named
                string want = TabFor(s, ctx);
                // This runs before the issued and doubled checks, so an empty name is neither
                // renamed nor refused.
                if (want.Length == 0) continue;                  // a field the project hasn't supplied yet is never printed empty
                if (string.Equals(want, s.Layout ?? "", StringComparison.Ordinal)) continue;
                // When the revision is on the tab, an issued sheet's tab may still change, because
                // a new revision alters the tab name.
                if (IsIssued(s) && !RevOnTab(ctx)) continue;     // an issued number is never moved
                // This test comes last, so RenameRefusals, which applies the same earlier filters,
                // lists exactly the sheets skipped here.
                if (Doubled(s, ctx) != null) continue;            // a doubled number never qualifies — RenameRefusals says why
                changed.Add(s);
            }
            return changed;
        }

        /// <summary>Every sheet whose tab reads otherwise but whose number is doubled, with the reason.</summary>
        public static List<KeyValuePair<ProjectSheet, string>> RenameRefusals(List<ProjectSheet> set, Ctx ctx) {
            List<KeyValuePair<ProjectSheet, string>> refused = new List<KeyValuePair<ProjectSheet, string>>();
            if (set == null) return refused;
            foreach (ProjectSheet s in set) {
                if (s == null || IsOut(s)) continue;             // placed objects are never named
                if (TabFor(s, ctx).Length == 0) continue;
                // Unlike TabRenames, issued sheets are not filtered out here, so a doubled issued
                // number is still reported.
                if (string.Equals(TabFor(s, ctx), s.Layout ?? "", StringComparison.Ordinal)) continue;
                string why = Doubled(s, ctx);
                if (why != null) refused.Add(new KeyValuePair<ProjectSheet, string>(s, why));
            }
            return refused;
        }

        /// <summary>A sheet's match text, from the match segments the Naming pane writes.</summary>
        public static string MatchTextFor(ProjectSheet s, Ctx ctx) {
            if (ctx == null || ctx.Nm == null) return "";
            List<Seg> L = ctx.Nm.Match;
            if (L != null && L.Count > 1 && L[0] != null && L[0].K == "text" && L[1] != null && L[1].K == "text") {   // a list opening with two text segments: the name, then the rest
                // The name alone when the rest is empty; a space between them when either text carries one.
                string rest = Words(L.GetRange(1, L.Count - 1), s, ctx), name = (L[0].V ?? "").Trim();
                // A name with "Plan " followed by " North" reads "Plan North"; if neither text
                // carries a space, the two are joined without one.
                return rest.Length == 0 ? name : name + ((L[1].V ?? "").StartsWith(" ", StringComparison.Ordinal) || (L[0].V ?? "").EndsWith(" ", StringComparison.Ordinal) ? " " : "") + rest;
            }
            return Words(L, s, ctx);
        }

        /// <summary>The match text for a cut, read without a sheet in the model yet.</summary>
        public static string MatchTextForCut(int cut, string cat, string path, Ctx ctx) {
            // An empty Number leaves the sheet unnumbered, so NumberOf gives 0 for this probe
            // sheet.
            ProjectSheet s = new ProjectSheet { Cut = cut, Discipline = cat, Path = path ?? "", Number = "" };
            return MatchTextFor(s, ctx);
        }

        /// <summary>
        /// A sheet's NUMBER as an integer — the LAST digit run of its number text, so
        /// `0001078-0001-00000` reads 0 and `A-045` reads 45; 0 when there is none.
        /// </summary>
        public static int NumberOf(ProjectSheet s) {
            if (s == null) return 0;
            string t = (s.Number ?? "").Trim();
            if (t.Length == 0) return 0;
            int e = t.Length;
            while (e > 0 && !char.IsDigit(t[e - 1])) e--;            // the end of the last digit run
            int b = e;
            while (b > 0 && char.IsDigit(t[b - 1])) b--;             // its own digit run
            int n;
            // Only the last digit run is parsed. "A-045" gives 45; a run too long for int gives 0,
            // the same as no digits.
            return b >= e || !int.TryParse(t.Substring(b, e - b), out n) ? 0 : n;
        }

        /// <summary>The default serial display — 3 digits, so today's sheets stay `001`.</summary>
        public static string Pad3(int n) { return n.ToString("D3", CultureInfo.InvariantCulture); }

        // ── parsing helpers ──
        private static string Sv(Json.Node n, string key, string dflt) {
            Json.Node c = n == null ? null : n[key];
            // Kind 0 is treated as absent and returns the default.
            return c == null || c.Kind == 0 ? dflt : c.AsString ?? dflt;
        }
        private static double Dv(Json.Node n, string key, double dflt) {
            Json.Node c = n == null ? null : n[key];
            double v;
            // NumberStyles.Any with the invariant culture reads "1.5" as 1.5 on every machine.
            return c == null || c.Kind == 0 || !double.TryParse(c.Text ?? "", NumberStyles.Any, CultureInfo.InvariantCulture, out v) ? dflt : v;
        }
        private static double D(string t) { double v; return double.TryParse(t ?? "", NumberStyles.Any, CultureInfo.InvariantCulture, out v) ? v : 0; }
        /// <summary>
        /// Format "R" round-trips the double, so the value read back from set.json equals the one
        /// written.
        /// </summary>
        private static void Num(StringBuilder sb, string key, double v) { Json.Str(sb, key); sb.Append(':').Append(v.ToString("R", CultureInfo.InvariantCulture)).Append(','); }
    }
}
