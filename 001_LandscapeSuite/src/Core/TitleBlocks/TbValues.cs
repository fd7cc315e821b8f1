/*
 * Turns a title-block template and one sheet's gathered data into the text for every box. Fields
 * walks the template's bricks and expands each into tagged TbField entries, numbering repeated
 * kinds and splitting numbers, people, parties, revision tables and multi-line text into parts.
 * For then pairs each field with its brick and asks Value for its text, keyed by tag
 * case-insensitively. Value dispatches on brick kind, drawing on helpers for named sources,
 * revision steps, person picks, dates and word wrapping, all of which only read the TbSheetCtx.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core.TitleBlocks
{
    /// <summary>
    /// One box of a title block: its tag, the words on the panel saying what goes
    /// there, the sentence (brick) it belongs to, and which line, part, row or
    /// column of that sentence it holds.
    /// </summary>
    public sealed class TbField
    {
        public string Tag = "";           // PROJECT, NUMBER-P1, CLIENT-NAME …
        public string Prompt = "";        // the words on the panel, saying what goes here
        public string BrickId = "";       // the sentence it belongs to
        public int Index;                 // which line or part of a multi-line sentence
        public int Row;                   // which row of the revision table
        public bool Multi;                // notes — several lines, one box
        public string What = "line";      // line | part | name | addr | role | cell
        public string Key = "";           // PEOPLE: the role; REVTABLE: the column
    }

    /// <summary>
    /// One sheet's data, gathered once, so the values can be worked out without
    /// re-reading the project.
    /// </summary>
    public sealed class TbSheetCtx
    {
        public Project P;
        public ProjectSheet Sheet;
        public SheetSet.Ctx Ctx;
        public double Twist;              // the paper's rotation, in degrees
        /// <summary>
        /// When null, StatusOf falls back to IssueName.Current().
        /// </summary>
        public IssueName.Rules StatusRules;
        public List<ProjectRevision> Revs = new List<ProjectRevision>();
        /// <summary>
        /// When empty, StepsOf builds one step per entry in Revs instead, with no codes.
        /// </summary>
        public List<SheetRevs.Step> Steps = new List<SheetRevs.Step>();
        /// <summary>
        /// Passed to SheetRevs.Print for the revision letter and for the revision table's No.
        /// column.
        /// </summary>
        public string RevStyle = "stage+letter";
        /// <summary>
        /// The word "mixed" makes a scale brick print its "mixed" option, "As Shown" by default,
        /// instead of this text.
        /// </summary>
        public string Scale = "";
        public string Stage = "";
        public List<TbPerson> People = new List<TbPerson>();
        public List<TbParty> Parties = new List<TbParty>();
        /// <summary>
        /// Role to name chosen for this sheet; PersonFor checks it first and skips blank entries.
        /// </summary>
        public Dictionary<string, string> SheetPicks = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Handed to TbPeople.NameFor as the last fallback when neither the sheet nor the last
        /// revision picks a person.
        /// </summary>
        public Dictionary<string, string> LastPicks = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Revision Id to role-to-name picks; the outer keys use the default, case-sensitive
        /// comparer, unlike the dictionaries above.
        /// </summary>
        public Dictionary<string, Dictionary<string, string>> RevPicks = new Dictionary<string, Dictionary<string, string>>();
        /// <summary>
        /// Brick Id to this sheet's own text, read for notes and free-text bricks whose "per"
        /// option is "sheet".
        /// </summary>
        public Dictionary<string, string> SheetTexts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Used only by a date brick whose "from" option is "today".
        /// </summary>
        public DateTime Today = DateTime.Today;
        public Dictionary<string, double> Widths = new Dictionary<string, double>(StringComparer.Ordinal);   // brick → face width (mm)
    }

    public static class TbValues
    {
        /// <summary>How many segments make up the convention — that many NUMBER
        /// parts, always, or one that is not a convention at all.</summary>
        public static int ConventionParts(SheetSet.Naming nm)
        {
            // With no naming or no title segments the number is treated as one whole part.
            if (nm == null || nm.Title == null) return 1;
            int n = 0;
            // Literal text segments are separators, not parts; for example three non-text segments
            // joined by two text segments count 3.
            foreach (SheetSet.Seg s in nm.Title) if (s != null && s.K != "text") n++;
            // A title made only of text segments still counts as one part.
            return Math.Max(1, n);
        }

        /// <summary>Every box the template shows, each with a descriptive tag — the
        /// sentence's own name first, numbered when it repeats, and the part, role,
        /// line or cell after it where there is one.</summary>
        public static List<TbField> Fields(TbTemplate t, int parts)
        {
            List<TbField> f = new List<TbField>();
            if (t == null) return f;
            // Counts bricks per tag head, so the first PROJECT brick keeps the bare head and the
            // second and third become PROJECT2 and PROJECT3.
            Dictionary<string, int> seen = new Dictionary<string, int>();
            foreach (TbBrick b in t.Bricks)
            {
                if (b == null) continue;
                string head = Base(b.Kind);
                // Bricks of a kind Base does not know produce no fields at all.
                if (head == null) continue;
                int n; seen.TryGetValue(head, out n); n++; seen[head] = n;
                string scope = head + (n > 1 ? n.ToString(CultureInfo.InvariantCulture) : "");
                f.AddRange(Of(b, scope, parts));
            }
            return f;
        }

        private static string Base(string kind)
        {
            switch (kind)
            {
                case "projectName": return "PROJECT";
                case "freeText": return "TEXT";
                case "title": return "TITLE";
                case "number": return "NUMBER";
                case "scale": return "SCALE";
                case "revLetter": return "REV";
                case "revTable": return "REVTABLE";
                case "date": return "DATE";
                case "stage": return "STAGE";
                case "people": return "PEOPLE";
                case "client": return "CLIENT";
                case "party": return "PARTY";
                case "notes": return "NOTES";
                default: return null;
            }
        }

        private static List<TbField> Of(TbBrick b, string head, int parts)
        {
            List<TbField> f = new List<TbField>();
            Func<string, string, TbField> mk = (suffix, prompt) =>
                new TbField { Tag = Tag(head + suffix), Prompt = prompt, BrickId = b.Id };
            switch (b.Kind)
            {
                case "number":
                    // Splitting happens only when the split option is "convention", its default,
                    // and the naming has more than one part; for example 3 parts give NUMBER-P1 to
                    // NUMBER-P3 with Index 0 to 2.
                    if (b.Option("split", "convention") == "convention" && parts > 1)
                        for (int i = 1; i <= parts; i++)
                        {
                            TbField p = mk("-P" + i, "Drawing number, part " + i);
                            p.What = "part"; p.Index = i - 1; f.Add(p);
                        }
                    else
                    {
                        // Index -1 marks the unsplit number; Value then returns the whole
                        // title-block number.
                        TbField one = mk("", "Drawing number"); one.What = "part"; one.Index = -1; f.Add(one);
                    }
                    break;
                case "people":
                    foreach (string role in TbBricks.Roles(b))
                    {
                        // The role is upper-cased into the tag and Tag turns a space into a dot,
                        // so role "Drawn By" gives PEOPLE-DRAWN.BY while the prompt keeps the role
                        // as written.
                        TbField pp = mk("-" + role.ToUpperInvariant(), role);
                        pp.What = "role"; pp.Key = role; f.Add(pp);
                    }
                    break;
                case "client":
                case "party":
                    // A client brick is always prompted as Client; a party brick uses its role
                    // option, Consultant by default.
                    TbField nm = mk("-NAME", (b.Kind == "client" ? "Client" : b.Option("role", "Consultant")) + ", name");
                    nm.What = "name"; f.Add(nm);
                    // Address lines are clamped to 0–4, default 2, giving tags -L1, -L2 …; Index
                    // is zero-based, to match Value's lookup into the party's Lines.
                    int addr = Math.Max(0, Math.Min(4, b.OptionInt("lines", 2)));
                    for (int j = 1; j <= addr; j++)
                    {
                        TbField al = mk("-L" + j, "address line " + j);
                        al.What = "addr"; al.Index = j - 1; f.Add(al);
                    }
                    break;
                case "revTable":
                    // Rows are clamped to 1–30, default 6; RevCell applies the same clamp, so the
                    // field rows and the shown window of steps agree.
                    int rows = Math.Max(1, Math.Min(30, b.OptionInt("rows", 6)));
                    List<string> cols = Cols(b);
                    for (int r = 1; r <= rows; r++)
                        foreach (string c in cols)
                        {
                            // Row numbers are zero-padded to two digits; for example row 3, column
                            // "by" gives REVTABLE-R03-BY, prompted as "revision row 3, By".
                            TbField rv = mk("-R" + r.ToString("00", CultureInfo.InvariantCulture) + "-" + c.ToUpperInvariant(), "revision row " + r + ", " + ColName(c));
                            rv.What = "cell"; rv.Row = r - 1; rv.Key = c; f.Add(rv);
                        }
                    break;
                case "notes":
                    { TbField nt = mk("", "General notes"); nt.Multi = true; f.Add(nt); }
                    break;
                default:
                    // Any other known kind becomes one field, or one per line when TbBricks.Lines
                    // reports more than one, tagged -1, -2 … with zero-based Index.
                    int lines = TbBricks.Lines(b);
                    if (lines <= 1) f.Add(mk("", TbBricks.NameOf(b.Kind)));
                    else for (int i = 1; i <= lines; i++)
                        {
                            TbField one = mk("-" + i.ToString(), TbBricks.NameOf(b.Kind) + ", line " + i);
                            one.Index = i - 1; f.Add(one);
                        }
                    break;
            }
            return f;
        }

        public static List<string> Cols(TbBrick b)
        {
            List<string> c = new List<string>();
            // Keeps only the five known column keys, in the order given, dropping unknown and
            // repeated ones; for example "Date, no, x, date" gives date then no.
            foreach (string raw in (b.Option("cols", "no,date,desc,by") ?? "").Split(','))
            {
                string k = raw.Trim().ToLowerInvariant();
                if ((k == "no" || k == "date" || k == "desc" || k == "by" || k == "chk") && !c.Contains(k)) c.Add(k);
            }
            // If nothing valid remains, the table falls back to three columns: No., Date and
            // Description.
            if (c.Count == 0) { c.Add("no"); c.Add("date"); c.Add("desc"); }
            return c;
        }

        public static string ColName(string key)
        {
            // Unknown keys are returned as they stand, so a prompt still has a name to show.
            switch (key) { case "no": return "No."; case "date": return "Date"; case "desc": return "Description"; case "by": return "By"; case "chk": return "Chk."; default: return key; }
        }

        /// <summary>A tag in capitals, digits, dashes and underscores; any other
        /// character becomes a dot.</summary>
        public static string Tag(string s)
        {
            // Upper-cases first, then replaces each character other than letters, digits, '-' and
            // '_'; for example "Client-Name 2" gives "CLIENT-NAME.2".
            StringBuilder sb = new StringBuilder();
            string t = (s ?? "").ToUpperInvariant();
            for (int i = 0; i < t.Length; i++)
            {
                char c = t[i];
                sb.Append(char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '.');
            }
            return sb.ToString();
        }

        // ─── THE VALUES ─────────────────────────────────────────────────

        public static Dictionary<string, string> For(TbTemplate t, TbSheetCtx c)
        {
            // Tags are compared case-insensitively, so a later field with the same tag overwrites
            // an earlier one.
            Dictionary<string, string> out0 = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (t == null || c == null) return out0;
            // The part count must be the same one Fields used, so the split-number tags line up
            // with the indexes Value reads.
            int parts = ConventionParts(c.Ctx != null ? c.Ctx.Nm : null);
            foreach (TbField f in Fields(t, parts))
            {
                TbBrick b = t.Find(f.BrickId);
                // A field whose brick cannot be found, or whose value comes back null, maps to an
                // empty string.
                out0[f.Tag] = b == null ? "" : (Value(t, b, f, c, parts) ?? "");
            }
            return out0;
        }

        private static string Value(TbTemplate t, TbBrick b, TbField f, TbSheetCtx c, int parts)
        {
            ProjectSheet sh = c.Sheet;
            switch (b.Kind)
            {
                case "projectName":
                    // The name is wrapped to the brick's estimated character width and the field's
                    // line picked; a single-line brick gets the whole name, because Wrap keeps one
                    // line when Lines is 1.
                    return Line(Wrap(c.P != null ? (c.P.Name ?? "") : "", WrapChars(b, c), TbBricks.Lines(b)), f.Index);
                case "title":
                    // Uses SheetSet.TitleFor when a naming ctx exists, else the sheet's stored
                    // title; an empty result also falls back to the stored title.
                    string title = sh != null ? (c.Ctx != null ? (SheetSet.TitleFor(sh, c.Ctx) ?? "") : (sh.Title ?? "")) : "";
                    if (string.IsNullOrEmpty(title) && sh != null) title = sh.Title ?? "";
                    return Line(Wrap(title, WrapChars(b, c), TbBricks.Lines(b)), f.Index);
                case "number":
                    if (sh == null || c.Ctx == null) return "";
                    // The whole number when unsplit; otherwise one part per field,
                    // the revision last where the convention carries it.
                    if (f.Index < 0)
                        return SheetSet.NumberForTitleBlock(sh, c.Ctx);
                    // A sheet whose number is zero or less prints nothing in every split part.
                    if (SheetSet.NumberOf(sh) <= 0) return "";
                    List<string> nl = new List<string>();
                    // Collects the text of each non-text segment in convention order; the field's
                    // Index picks from this list, and an index past its end gives an empty string.
                    foreach (SheetSet.Seg seg in c.Ctx.Nm.Title)
                        if (seg.K != "text") nl.Add(SheetSet.SegText(seg, sh, c.Ctx));
                    // An empty revision text is shown as a dash.
                    if (SheetSet.RevInside(c.Ctx)) { string rv = SheetSet.RevTextOf(sh, c.Ctx); nl.Add(rv.Length > 0 ? rv : "—"); }
                    return f.Index < nl.Count ? nl[f.Index] : "";
                case "scale":
                    return c.Scale == "mixed" ? (b.Option("mixed", "As Shown")) : (c.Scale ?? "");
                case "revLetter":
                    // The sheet's revision is printed in the ctx's style, with its code looked up
                    // among the sheet's steps.
                    return sh != null ? SheetRevs.Print(sh.Rev, SheetRevs.CodeOf(sh, StepsOf(c)), c.RevStyle) : "";
                case "date":
                    // The "from" option defaults to "issue"; only "today" prints the ctx's Today.
                    if (b.Option("from", "issue") == "today") return FormatDate(c.Today, t.DatePattern);
                    ProjectRevision last = LastRev(c);
                    // The last step's revision date is parsed by TryDay; a missing revision or a
                    // date in none of its forms prints nothing.
                    DateTime d; return last == null || !TryDay(last.Date, out d) ? "" : FormatDate(d, t.DatePattern);
                case "stage":
                    // With from set to "purpose", the box shows the issued status instead of the
                    // stage.
                    if (b.Option("from", "stage") == "purpose") return IssuedStatus(c);
                    return StageWords(c.Stage);
                case "people":
                    return PersonFor(f.Key, c);
                case "party":
                case "client":
                    // A client brick looks for role Client by default; a party brick passes its
                    // role option, empty by default; the final argument is true only for a client
                    // brick.
                    TbParty party = TbPeople.PartyFor(c.Parties, b.Kind == "client" ? b.Option("role", "Client") : b.Option("role", ""), b.Kind == "client");
                    // With no matching party, a client name falls back to the project's Client
                    // field; any other party prints nothing.
                    if (f.What == "name") return party != null ? (party.Name ?? "") : (b.Kind == "client" && c.P != null ? (c.P.Client ?? "") : "");
                    // An address line beyond the party's Lines prints nothing.
                    return party != null && f.Index < party.Lines.Count ? (party.Lines[f.Index] ?? "") : "";
                case "revTable":
                    return RevCell(t, b, f, c);
                case "notes":
                    // Numbered notes, the default, drop blank lines, trim the rest and join them
                    // with \P, the MText paragraph break; for example "a\r\n\r\n b" gives "1.
                    // a\P2. b".
                    string notes = b.Option("per", "job") == "sheet" ? SheetText(c, b) : b.Option("text", "");
                    if (b.Option("numbered", "yes") != "yes" || string.IsNullOrWhiteSpace(notes)) return notes ?? "";
                    StringBuilder nb = new StringBuilder(); int ln = 0;
                    string[] lineList = notes.Replace("\r", "").Split('\n');
                    for (int i = 0; i < lineList.Length; i++)
                    {
                        string one = lineList[i]; if (string.IsNullOrWhiteSpace(one)) continue;
                        if (nb.Length > 0) nb.Append("\\P");
                        ln++;
                        nb.Append(ln.ToString(CultureInfo.InvariantCulture)).Append(". ").Append(one.Trim());
                    }
                    return nb.ToString();
                case "freeText":
                    // A label of the number prints no words of its own.
                    if (b.Option("labelOf", "") == "number") return "";
                    string src = b.Option("source", "");
                    // A source option takes precedence over both per-sheet and fixed text.
                    if (!string.IsNullOrEmpty(src)) return Source(src, c);
                    return b.Option("per", "job") == "sheet" ? SheetText(c, b) : b.Option("text", "");
                default:
                    return "";
            }
        }

        /// <summary>The words for a named source — the project, the sheet, one named
        /// part of the sheet number, or a field of the naming convention.</summary>
        public static string Source(string src, TbSheetCtx c)
        {
            // The key is trimmed and lower-cased, so "Project.Name" matches; a key that fits no
            // case or prefix gives an empty string.
            string key = (src ?? "").Trim().ToLowerInvariant();
            Project p = c.P; ProjectSheet sh = c.Sheet;
            switch (key)
            {
                case "project.name": return p == null ? "" : (p.Name ?? "");
                case "project.code": return p == null ? "" : (p.Code ?? "");
                case "project.client": return p == null ? "" : (p.Client ?? "");
                case "project.location": return p == null ? "" : (p.Location ?? "");
                case "sheet.layout": return sh == null ? "" : (sh.Layout ?? "");
                case "sheet.file": return sh == null ? "" : (sh.FileName ?? "");
                case "sheet.level": return (sh == null || c.Ctx == null) ? "" : SheetSet.LevelOf(sh, c.Ctx);
                case "sheet.category": return (sh == null || c.Ctx == null) ? "" : SheetSet.CatOf(sh, c.Ctx.DwgCat);
            }
            // The project's word for one named part of the sheet number.
            if (key.StartsWith("number.", StringComparison.Ordinal))
            {
                // The part name keeps the case it was written in, taken after the seven-character
                // "number." prefix; a bare "number." prints a dash.
                string part = (src ?? "").Trim().Substring(7);
                if (part.Length == 0) return "—";
                return (sh == null || c.Ctx == null) ? "" : TbFace.PartValue(part, sh, c.Ctx);
            }
            if (key.StartsWith("info.", StringComparison.Ordinal))
            {
                string f = key.Substring(5);
                // info.number reads the convention's "no" field; the other info keys read the
                // field of the same name.
                if (f == "number") f = "no";
                if (c.Ctx == null || c.Ctx.Nm == null) return "";
                string val;
                return c.Ctx.Nm.Fields.TryGetValue(f, out val) ? (val ?? "") : "";
            }
            return "";
        }

        private static string SheetText(TbSheetCtx c, TbBrick b)
        {
            string v;
            return c.SheetTexts != null && c.SheetTexts.TryGetValue(b.Id, out v) ? (v ?? "") : "";
        }

        // The drawn revision text for a step, in the sheet's revision style.
        public static string RevText(TbTemplate t, string letter, TbSheetCtx c, string code = "") =>
            SheetRevs.Print(letter, code, c != null ? c.RevStyle : "stage+letter");

        // The issues a sheet carries: the gathered steps, or — when the ctx left
        // Steps empty — one step per revision the job keeps.
        internal static List<SheetRevs.Step> StepsOf(TbSheetCtx c)
        {
            if (c != null && c.Steps != null && c.Steps.Count > 0) return c.Steps;
            List<SheetRevs.Step> steps = new List<SheetRevs.Step>();
            // Null revisions are skipped; each built step takes the revision's own Rev as its
            // letter and an empty code.
            foreach (ProjectRevision r in c != null && c.Revs != null ? c.Revs : new List<ProjectRevision>())
                if (r != null) steps.Add(new SheetRevs.Step { Rev = r, Letter = r.Rev ?? "", Code = "" });
            return steps;
        }

        // The revision of a sheet's last step, the person a role prints, and the
        // status of the last issue.
        public static ProjectRevision LastRevOf(TbSheetCtx c) => c == null ? null : LastRev(c);
        public static string PersonOf(string role, TbSheetCtx c) => c == null ? "" : PersonFor(role, c);
        public static string IssuedStatus(TbSheetCtx c)
        {
            ProjectRevision r = LastRevOf(c);
            if (r == null) return "";
            // A status TbIssued holds for this revision's Id wins; only a null there lets StatusOf
            // work one out from the rules.
            return TbIssued.StatusOf(r.Id) ?? StatusOf(r, c);
        }

        private static ProjectRevision LastRev(TbSheetCtx c)
        {
            List<SheetRevs.Step> steps = StepsOf(c);
            // The last step in list order is treated as the latest issue; an empty list gives
            // null.
            return steps.Count > 0 ? steps[steps.Count - 1].Rev : null;
        }

        // What this sheet's role prints — the sheet's own pick where one exists,
        // then the last revision's pick, otherwise the running selection
        // (TbPeople.NameFor).
        private static string PersonFor(string role, TbSheetCtx c)
        {
            string own;
            // A sheet pick that is blank or whitespace is passed over, so the revision and running
            // picks can still answer.
            if (c.SheetPicks != null && c.SheetPicks.TryGetValue(role ?? "", out own) && !string.IsNullOrWhiteSpace(own)) return own.Trim();
            ProjectRevision last = LastRev(c);
            if (last != null && c.RevPicks != null)
            {
                Dictionary<string, string> d;
                // Unlike a sheet pick, a revision's pick is returned even when blank, trimmed to
                // an empty string.
                if (c.RevPicks.TryGetValue(last.Id ?? "", out d) && d.TryGetValue(role ?? "", out own)) return (own ?? "").Trim();
            }
            return TbPeople.NameFor(role, null, c.LastPicks, c.People);
        }

        private static string RevCell(TbTemplate t, TbBrick b, TbField f, TbSheetCtx c)
        {
            int rows = Math.Max(1, Math.Min(30, b.OptionInt("rows", 6)));
            List<SheetRevs.Step> revs = StepsOf(c);
            // The table shows the newest steps; for example with 8 steps and 6 rows start is 2, so
            // row 0 shows step 2 and row 5 step 7, while with 3 steps rows 3 to 5 stay empty.
            int start = Math.Max(0, revs.Count - rows);
            int idx = start + f.Row;
            if (idx >= revs.Count || revs[idx].Rev == null) return "";
            ProjectRevision r = revs[idx].Rev;
            switch (f.Key)
            {
                case "no":
                    return RevText(t, revs[idx].Letter, c, revs[idx].Code);
                case "date":
                    // A date TryDay cannot parse is printed exactly as stored.
                    DateTime d; return TryDay(r.Date, out d) ? FormatDate(d, t.DatePattern) : (r.Date ?? "");
                case "desc":
                    return Describe(r);
                case "by": case "chk":
                    // The by and chk columns read this revision's picks for roles "Revised By" and
                    // "Checked By", shortened by Initials; without a pick the cell is empty.
                    string role = f.Key == "by" ? "Revised By" : "Checked By";
                    Dictionary<string, string> pick; string person;
                    if (c.RevPicks != null && c.RevPicks.TryGetValue(r.Id ?? "", out pick) && pick.TryGetValue(role, out person))
                        return Initials(person);
                    return "";
            }
            return "";
        }

        /// <summary>The Revisions panel's STATUS cell — the rules' answer for an
        /// issue; the purpose in capitals when the rules cannot answer.</summary>
        internal static string StatusOf(ProjectRevision last, TbSheetCtx c)
        {
            if (last == null || string.IsNullOrWhiteSpace(last.Purpose)) return "";
            // Uses the ctx's rules when set, else IssueName.Current(); if working out the cell
            // throws, the fault is noted and the purpose prints in capitals.
            try { return IssueName.StatusCell(c != null && c.StatusRules != null ? c.StatusRules : IssueName.Current(), IssueName.FactsOf(last)); }
            catch (Exception ex) { Fault.Note("TbValues.StatusOf", ex); return (last.Purpose ?? "").ToUpperInvariant(); }
        }

        /// <summary>The issue purpose as the "DESCRIPTION" the title block prints. A
        /// plain issue prints its purpose alone; a revision's free text, where one
        /// exists as the last of three or more en-dash parts, joins it with an
        /// en-dash.</summary>
        public static string Describe(ProjectRevision r)
        {
            if (r == null) return "";
            string purpose = (r.Purpose ?? "").Trim();
            string text = "";
            // Splits the description on " — "; for example purpose "For Tender" with description
            // "P2 — Tender — Revised levels" gives "For Tender — Revised levels", while a two-part
            // description adds no text.
            string[] parts = (r.Description ?? "").Split(new[] { " — " }, StringSplitOptions.None);
            if (parts.Length >= 3) text = parts[parts.Length - 1].Trim();
            // With no purpose, the free text is printed, or else the whole description.
            if (purpose.Length == 0) return text.Length > 0 ? text : (r.Description ?? "");
            return text.Length > 0 ? (purpose + " — " + text) : purpose;
        }

        private static string Initials(string name)
        {
            string n = (name ?? "").Trim();
            // Names of four characters or fewer are kept as they are; longer ones become the
            // capitalised first letter of each word split on spaces, dots and dashes, for example
            // "design team-lead" gives "DTL".
            if (n.Length <= 4) return n;
            StringBuilder sb = new StringBuilder();
            foreach (string w in n.Split(new[] { ' ', '.', '-' }, StringSplitOptions.RemoveEmptyEntries)) sb.Append(char.ToUpperInvariant(w[0]));
            return sb.ToString();
        }

        private static string StageWords(string stage) => string.IsNullOrWhiteSpace(stage) ? "" : stage.Trim().ToUpperInvariant();

        // ─── FORMATTING ─────────────────────────────────────────────────

        public static readonly string[] Sources = new[] { "project.name", "project.code", "project.client", "project.location", "info.number", "info.originator", "info.discipline", "info.client", "info.volume", "info.site", "sheet.layout", "sheet.file", "sheet.level", "sheet.category" };

        public static readonly string[] DatePatterns = new[] { "d MMM yyyy", "dd MMM yyyy", "MMM yyyy", "dd.MM.yyyy", "dd/MM/yyyy", "yyyy-MM-dd", "MMMM yyyy" };

        public static string FormatDate(DateTime d, string pattern)
        {
            // A blank pattern uses d MMM yyyy, and a pattern that throws FormatException falls
            // back to it too; both paths upper-case the result, so month abbreviations print in
            // capitals.
            string p = string.IsNullOrWhiteSpace(pattern) ? "d MMM yyyy" : pattern;
            try { return d.ToString(p, CultureInfo.InvariantCulture).ToUpperInvariant(); }
            catch (FormatException) { return d.ToString("d MMM yyyy", CultureInfo.InvariantCulture).ToUpperInvariant(); }
        }

        /// <summary>A stored date in one of three forms: a bare day, or a day with
        /// minutes, or with seconds.</summary>
        private static bool TryDay(string s, out DateTime d) => DateTime.TryParseExact((s ?? "").Trim(), new[] { "yyyy-MM-dd", "yyyy-MM-dd HH:mm", "yyyy-MM-ddTHH:mm:ss" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out d);

        private static int WrapChars(TbBrick b, TbSheetCtx c)
        {
            double width = 0d;
            if (b != null && c != null && c.Widths != null) c.Widths.TryGetValue(b.Id ?? "", out width);
            if (!(width > 0.0)) width = 80d;
            // Estimates characters per line as (width − 3) ÷ (0.8 × text height), using 80 mm when
            // no width is known and never going below 8; for example 80 mm at 2.5 mm text gives 77
            // ÷ 2, truncated to 38.
            return Math.Max(8, (int)(((width - 3) / Math.Max(0.5, 0.8 * (b != null ? b.TextMm : 2.5)))));
        }

        public static List<string> Wrap(string words, int chars, int lines)
        {
            List<string> outLines = new List<string>();
            string rest = (words ?? "").Trim();
            // Returns the whole trimmed text as one line when only one line is allowed or the text
            // already fits.
            if (lines <= 1 || rest.Length <= chars) { outLines.Add(rest); return outLines; }
            StringBuilder cur = new StringBuilder();
            foreach (string w in rest.Split(' '))
            {
                // Once all but the last line are filled, every remaining word goes on the last
                // line whatever its length; for example "Riverside Park Upgrade" at 10 characters
                // and 2 lines gives "Riverside" and "Park Upgrade".
                if (outLines.Count == lines - 1) { if (cur.Length > 0) cur.Append(' '); cur.Append(w); continue; }
                // A word longer than the limit is never split; it sits on a line of its own.
                if (cur.Length > 0 && cur.Length + 1 + w.Length > chars) { outLines.Add(cur.ToString()); cur.Length = 0; }
                if (cur.Length > 0) cur.Append(' ');
                cur.Append(w);
            }
            if (cur.Length > 0) outLines.Add(cur.ToString());
            return outLines;
        }

        /// <summary>
        /// An index past the end gives empty text; a negative index gives the first line, or empty
        /// text when there are no lines.
        /// </summary>
        private static string Line(List<string> l, int i) => i < 0 || i >= l.Count ? (i <= 0 && l.Count > 0 ? l[0] : "") : l[i];
    }
}
