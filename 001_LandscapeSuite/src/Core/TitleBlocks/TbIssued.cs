using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core.TitleBlocks
{
    /// <summary>
    /// The names an issue carries: the set every sheet shares, and per sheet the roles that differ from it.
    /// </summary>
    public sealed class TbIssueNames
    {
        public Dictionary<string, string> Set = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Sheet ids are matched exactly; role names within a sheet ignore case.
        /// </summary>
        public Dictionary<string, Dictionary<string, string>> Differs = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);

        /// <summary>The name a sheet shows for a role: its own if it differs, otherwise the set's.</summary>
        public string For(string sheetId, string role)
        {
            string name;
            // A blank name kept for the sheet does not hide the set's name; it falls through to
            // the set. A null role is looked up as the empty role.
            if (!string.IsNullOrEmpty(sheetId) && Differs.TryGetValue(sheetId, out var own))
                if (own.TryGetValue(role ?? "", out name) && !string.IsNullOrWhiteSpace(name)) return name.Trim();
            if (!Set.TryGetValue(role ?? "", out name)) return "";
            return (name ?? "").Trim();
        }

        /// <summary>Gives a sheet its own name for a role; a blank name or the set's own name clears it.</summary>
        public void Differ(string sheetId, string role, string name)
        {
            if (string.IsNullOrEmpty(sheetId) || string.IsNullOrEmpty(role)) return;
            Set.TryGetValue(role, out string shared);
            // The name is compared with the set's name case-sensitively after trimming, so a name
            // that differs only in case is still kept as the sheet's own. A name equal to the
            // set's is not stored, so the sheet follows the set if the set changes later.
            if (string.IsNullOrWhiteSpace(name) || string.Equals((shared ?? "").Trim(), name.Trim(), StringComparison.Ordinal))
            {
                SameAsTheSet(sheetId, role);
                return;
            }
            if (!Differs.TryGetValue(sheetId, out var own))
            {
                // Role keys on a sheet ignore case, to match the Set map.
                own = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                Differs[sheetId] = own;
            }
            own[role] = name.Trim();
        }

        public void SameAsTheSet(string sheetId, string role)
        {
            if (string.IsNullOrEmpty(sheetId) || !Differs.TryGetValue(sheetId, out var own)) return;
            own.Remove(role ?? "");
            // An emptied sheet entry is removed, so DiffRows and NestedJson never carry a sheet
            // with no roles.
            if (own.Count == 0) Differs.Remove(sheetId);
        }

        /// <summary>Every differing name as { sheet, role, name }.</summary>
        public List<string[]> DiffRows()
        {
            var rows = new List<string[]>();
            foreach (var sheet in Differs)
                foreach (var kv in sheet.Value)
                    rows.Add(new[] { sheet.Key, kv.Key, kv.Value });
            return rows;
        }
    }

    /// <summary>
    /// Which names were over the cell when each REVISION went out.
    ///
    /// A revision is a copy of the sheet in lts_history's stamp. The words on that copy are the words
    /// that were over those cells when it issued — and that stays true if the project is set back to a
    /// blank project‑settings, so the block over it should not move.
    ///
    /// So the WORDS are kept WITH THE REVISION, and the current sheet shows them as a second ground
    /// under what is over the cell now. Words this revision did not keep show today's.
    /// </summary>
    public static class TbIssued
    {
        // Settings keys, each followed by the revision's id.
        public const string KeyDiffers = "pj_tb_rev_differs_";   // the names that differ, per sheet
        public const string KeyStatus  = "pj_tb_issued_status_";
        public const string KeyWords   = "pj_tb_issued_words_";

        // Settings only, with a seam so a test needs nothing from a drawing (tb_tests convention).
        public static Func<string, string> GetForTests;
        public static Action<string, string> SetForTests;
        /// <summary>
        /// A failed read gives "", the same as a key never written. Callers therefore cannot tell a
        /// storage fault from an empty revision. Writes are not guarded and do throw.
        /// </summary>
        static string Get(string key) { if (GetForTests != null) return GetForTests(key) ?? ""; try { return Db.GetSetting(key) ?? ""; } catch { return ""; } }
        static void   Set(string key, string value) { if (SetForTests != null) SetForTests(key, value); else Db.SetSetting(key, value); }

        /// <summary>
        /// The four fixed roles, in order, then any role the template teaches that the block
        /// actually carries.
        /// </summary>
        public static List<string> Roles(TbTeaching t)
        {
            var r = new List<string>(SetRoles);
            if (t != null && t.Boxes != null)
                foreach (var b in t.Boxes)
                {
                    var role = RoleOf(b);
                    // Roles are compared ignoring case, so a taught "drawn by" does not add a
                    // second "Drawn By". The four SetRoles always come first.
                    if (role != null && !r.Exists(x => string.Equals(x, role, StringComparison.OrdinalIgnoreCase))) r.Add(role);
                }
            return r;
        }

        /// <summary>The role a taught box names. Null unless it is a people box.</summary>
        public static string RoleOf(TbTaught b)
        {
            if (b == null || !b.IsWords) return null;
            string from = (b.From ?? "").Trim();
            // Only a box bound to "People ▸ …" names a role. The prefix match is ordinal, so the
            // arrow character must match exactly.
            if (!from.StartsWith("People ▸", StringComparison.Ordinal)) return null;
            string role = from.Substring("People ▸".Length).Trim();
            int semi = role.IndexOf(';');
            // Anything after a semicolon is dropped: "People ▸ Drawn By; initials" gives the role
            // "Drawn By".
            if (semi >= 0) role = role.Substring(0, semi).Trim();
            return role.Length > 0 ? role : null;
        }

        /// <summary>
        /// FIRST NAME, SURNAME → the initials "F.S.". One initial when a single word is longer
        /// than four letters; a shorter single word is kept as it is.
        /// </summary>
        public static string Initials(string name)
        {
            string n = (name ?? "").Trim();
            if (n.Length == 0) return "";
            string[] parts = n.Split(new[] { ' ', '.', '-', '_' }, StringSplitOptions.RemoveEmptyEntries);
            // A single word: "Alexander" (9 letters) becomes "A."; "Jo" stays "Jo". The length
            // test uses the whole trimmed name, which here is that one word.
            if (parts.Length <= 1) return n.Length > 4 ? char.ToUpperInvariant(n[0]) + "." : n;
            var sb = new StringBuilder();
            // Parts not starting with a letter give no initial: "John Smith" becomes "J.S.", "J.
            // Smith" also becomes "J.S.", and "Mary-Ann Lee" becomes "M.A.L.".
            foreach (string p in parts) if (char.IsLetter(p[0])) sb.Append(char.ToUpperInvariant(p[0])).Append('.');
            // When no part starts with a letter, such as "12 34", the trimmed name comes back
            // unchanged.
            return sb.Length > 0 ? sb.ToString() : n;
        }

        // ---- issue ------------------------------------------------------------------------------

        public static void Keep(string revId, TbIssueNames names, string status,
                                Dictionary<string, Dictionary<string, string>> words)
        {
            if (string.IsNullOrEmpty(revId)) return;
            // A null argument leaves whatever the revision already kept under that key untouched.
            // Only non-null parts are overwritten.
            if (names != null)
            {
                // Outside tests, the set goes through TbPeople under its own storage. Under the
                // test seam it is written straight to the "pj_tb_rev_people_" key that SetNamesOf
                // reads back.
                if (GetForTests == null) TbPeople.KeepForRevision(revId, new Dictionary<string, string>(names.Set, StringComparer.OrdinalIgnoreCase));
                else Set("pj_tb_rev_people_" + revId, TbPeople.MapJson(names.Set));
                Set(KeyDiffers + revId, NestedJson(names.Differs));
            }
            // An empty status is stored as given, but StatusOf reads it back as null.
            if (status != null) Set(KeyStatus + revId, status);
            if (words != null) Set(KeyWords + revId, NestedJson(words));
        }

        /// <summary>
        /// The people a revision's sheet carries. Empty when the revision kept nobody.
        /// </summary>
        public static Dictionary<string, string> SetNamesOf(string revId)
        {
            return Map(Get("pj_tb_rev_people_" + revId));
        }

        public static Dictionary<string, string> DiffersOf(string revId, string sheetId)
        {
            var d = Nested(Get(KeyDiffers + revId));
            return (!string.IsNullOrEmpty(sheetId) && d.TryGetValue(sheetId, out var m))
                ? m : new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        public static TbIssueNames NamesOf(string revId)
        {
            var n = new TbIssueNames { Set = SetNamesOf(revId) };
            foreach (var kv in Nested(Get(KeyDiffers + revId))) n.Differs[kv.Key] = kv.Value;
            return n;
        }

        public static string StatusOf(string revId)
        {
            if (string.IsNullOrEmpty(revId)) return null;
            string s = Get(KeyStatus + revId);
            // No stored status gives null rather than a made-up one, so callers must handle null.
            if (!string.IsNullOrEmpty(s)) return s;
            // No legacy fallback ⇒ Nothing, not a lie.
            return null;
        }

        public static Dictionary<string, string> WordsOf(string revId, string sheetId)
        {
            if (string.IsNullOrEmpty(revId) || string.IsNullOrEmpty(sheetId)) return null;
            string raw = Get(KeyWords + revId);
            // Null means this revision kept no words. An empty map is never returned here, so
            // callers can tell "not kept" apart from "kept nothing".
            if (string.IsNullOrWhiteSpace(raw)) return null;
            // A revision that kept words, but none for this sheet, also gives null.
            return Nested(raw).TryGetValue(sheetId, out var m) ? m : null;
        }

        /// <summary>
        /// The names the CURRENT sheet's block should use when nothing has been typed for it: the
        /// most recent issue that kept any, walking back.
        ///
        /// Returns an empty map when no issued revision carried names.
        /// </summary>
        public static Dictionary<string, string> LastSetNames(IEnumerable<ProjectRevision> revsNewestFirst,
                                                              out ProjectRevision from)
        {
            // from stays null when no revision carried names, and the empty map returned then
            // ignores case like the stored ones.
            from = null;
            if (revsNewestFirst != null)
                foreach (var r in revsNewestFirst)
                {
                    if (r == null || string.IsNullOrEmpty(r.Id)) continue;
                    var set = SetNamesOf(r.Id);
                    // A revision with an empty people set is skipped, so the walk continues to
                    // older ones and takes the newest that kept anybody.
                    if (set.Count == 0) continue;
                    from = r;
                    return set;
                }
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        // ---- the words a revision keeps ---------------------------------------------------------

        /// <summary>The words a written plan puts down, keyed by box Id — the same key the library's own words use.</summary>
        public static Dictionary<string, string> WordsOfPlan(TbWritePlan plan)
        {
            var w = new Dictionary<string, string>(StringComparer.Ordinal);
            if (plan == null) return w;
            foreach (var wb in plan.Boxes)
                if (wb != null && wb.Box != null && wb.Logo == null && !wb.KeyPlan && !string.IsNullOrEmpty(wb.Box.Id))
                    w[wb.Box.Id] = wb.Words ?? "";
            return w;
        }

        // ---- copying a block to other sheets (SYNC) ---------------------------------------------

        /// <summary>
        /// A box whose value changes on its own: a logo, a drawing number and its revision, a date,
        /// a status, a scale. Such boxes are never counted as words the user changed.
        /// </summary>
        public static bool MovesByItself(TbTaught b)
        {
            // A null box counts as moving by itself, so Changes skips it.
            if (b == null) return true;
            // A KEY PLAN and a NORTH ARROW DRAW themselves — there is nothing in them whose
            // value has to travel with meaning; neither does a logo, a bar or the revisions table.
            if (b.IsLogo || b.Kind == "number" || b.Kind == "bar" || b.Kind == "keyplan" || b.Kind == "north" || TbWrite.IsRevisions(b)) return true;
            // Sources are compared after Canon, so spelling variants that Canon folds together
            // match these literals.
            string f = TbSources.Canon(b.From ?? "");
            return f == "The Issue ▸ Its Date" ||
                   f == "The Issue ▸ Its Revision" ||
                   f == "The Issue ▸ Its Stage" ||
                   f == "The Issue ▸ Its Status" ||
                   f == "The Sheet ▸ Its Scale" ||
                   f == "The Sheet ▸ Its Number" ||
                   f.StartsWith("The Issue ▸ Its Date", StringComparison.Ordinal);
        }

        /// <summary>
        /// What a copy of the block would change: the DESCRIPTIONS of the words that would be put down
        /// where the user had written their own, in the order the template has them. A box that moves
        /// by itself is not one. Empty ⇒ there is nothing worth copying.
        /// </summary>
        public static List<string> Changes(TbTeaching t,
                                           IDictionary<string, string> was,
                                           IDictionary<string, string> now,
                                           Func<TbTaught, string> why = null)
        {
            var names = new List<string>();
            if (t == null || t.Boxes == null || was == null || now == null) return names;
            foreach (var b in t.Boxes)
            {
                if (b == null || string.IsNullOrEmpty(b.Id) || MovesByItself(b)) continue;
                // A box missing from either map is not a change. Only words present both before
                // and now are compared.
                if (!was.TryGetValue(b.Id, out string a) || !now.TryGetValue(b.Id, out string c)) continue;
                // The comparison is trimmed and case-sensitive: a change of case counts, extra
                // spaces do not.
                if (string.Equals((a ?? "").Trim(), (c ?? "").Trim(), StringComparison.Ordinal)) continue;
                string d = why != null ? why(b) : null;
                // Several boxes with the same description are reported once. The list follows
                // template order by first appearance.
                d = !string.IsNullOrEmpty(d) ? d : (b.Name ?? "a box");
                if (!names.Contains(d)) names.Add(d);
            }
            return names;
        }

        /// <summary>
        /// What to LABEL a word that differs between what the sheet keeps and what would be put down:
        /// the thing the user wrote, not its tag.
        /// </summary>
        public static string WhyOf(TbTaught b, LandscapeSuite.Data.ProjectSheet s)
        {
            if (b == null) return "";
            if (TbSources.Canon(b.From ?? "") == "The Sheet ▸ Its Title")
                return s != null && SheetTitles.Typed(s.Id) != null ? "its title typed by hand" : "its title";
            if (TbWrite.IsNotes(b)) return "the notes it shows";
            string role = RoleOf(b);
            if (role != null)
            {
                bool own = false;
                // If the sheet's own people cannot be read, the label falls back to the plain role
                // rather than failing.
                try { own = s != null && !string.IsNullOrEmpty(s.Id) && TbPeople.LoadMap("pj_tb_sheet_people_" + s.Id).ContainsKey(role); } catch { own = false; }
                return role + (own ? " on this sheet" : "");
            }
            return b.Name ?? "";
        }

        /// <summary>
        /// What the block would change on a sheet NOW against the words its last issue kept,
        /// as one line of descriptions.
        ///
        /// Null when the sheet was never issued, its issue kept no words, or the block won't plan.
        /// </summary>
        public static string ChangedSince(LandscapeSuite.Data.ProjectSheet s)
        {
            if (s == null || string.IsNullOrEmpty(s.Id)) return null;
            try
            {
                var p = Db.GetCurrentProject();
                if (p == null) return null;
                var tpl = TbStore.Current();
                if (tpl == null || tpl.Teach == null) return null;
                var hist = SheetRevs.Load(p.Id).History(s);
                // The last history entry is taken as the latest issue; an entry without a revision
                // means the sheet never went out.
                if (hist.Count == 0 || hist[hist.Count - 1].Rev == null) return null;    // never issued
                var was = WordsOf(hist[hist.Count - 1].Rev.Id, s.Id);
                if (was == null) return null;                                            // a revision without words
                // The plan is built with the same empty arguments that PlanWords uses, so both
                // compare like with like.
                var now = WordsOfPlan(TbWrite.Plan(tpl.Teach, TbContext.For(p, s, ""), null, null, null, null));
                // An empty string, not null, means the sheet was issued with words and nothing the
                // user wrote would change.
                return string.Join(" · ", Changes(tpl.Teach, was, now,
                    b => WhyOf(b, s)).ToArray());
            }
            catch (Exception ex) { Fault.Note("TbIssued.ChangedSince " + s.Layout, ex); return null; }
        }

        /// <summary>The words TODAY's files would put on each of these sheets.</summary>
        public static Dictionary<string, Dictionary<string, string>> PlanWords(LandscapeSuite.Data.Project p,
                                                                               IEnumerable<LandscapeSuite.Data.ProjectSheet> sheets)
        {
            var r = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
            if (p == null || sheets == null) return r;
            Core.TitleBlocks.TbTemplate tpl = null;
            try { tpl = Core.TitleBlocks.TbStore.Current(); }
            catch (Exception ex) { Fault.Note("TbIssued.PlanWords — the title block", ex); }
            // Without a taught template no sheet can be planned, so the result is empty rather
            // than partial.
            if (tpl == null || tpl.Teach == null) return r;
            foreach (var s in sheets)
            {
                if (s == null || string.IsNullOrEmpty(s.Id)) continue;
                try
                {
                    r[s.Id] = WordsOfPlan(Core.TitleBlocks.TbWrite.Plan(tpl.Teach, Core.TitleBlocks.TbContext.For(p, s, ""), null, null, null, null));
                }
                catch (Exception ex) { Fault.Note("TbIssued.PlanWords " + s.Layout, ex); }
            }
            return r;
        }

        // ---- Json plumbing (one depth) and the people blob -------------------------------------

        public static string NestedJson(Dictionary<string, Dictionary<string, string>> d)
        {
            var sb = new StringBuilder("{");
            bool first = true;
            if (d != null)
                foreach (var kv in d)
                {
                    // A sheet with a null map is dropped entirely, not written as an empty object.
                    if (kv.Value == null) continue;
                    if (!first) sb.Append(',');
                    first = false;
                    Json.Str(sb, kv.Key);
                    // Inner maps go through the same writer as the people blob, so Nested and Map
                    // read both formats the same way.
                    sb.Append(':').Append(TbPeople.MapJson(kv.Value));
                }
            return sb.Append('}').ToString();
        }

        public static Dictionary<string, Dictionary<string, string>> Nested(string raw)
        {
            var d = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
            if (string.IsNullOrWhiteSpace(raw)) return d;
            try
            {
                var node = Json.Parse(raw);
                if (node == null || node.Props == null) return d;
                foreach (var kv in node.Props)
                {
                    var m = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    // A value that is not an object still gets an entry, as an empty map, so the
                    // sheet stays known.
                    if (kv.Value != null && kv.Value.Props != null)
                        foreach (var p in kv.Value.Props) m[p.Key] = p.Value != null ? (p.Value.AsString ?? "") : "";
                    d[kv.Key] = m;
                }
            }
            catch (Exception ex) { Fault.Note("TbIssued.Nested", ex); }
            return d;
        }

        static Dictionary<string, string> Map(string raw)
        {
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrWhiteSpace(raw)) return map;     // nothing kept ⇒ nobody stamped ⇒ blank
            try
            {
                var node = Json.Parse(raw);
                if (node != null && node.Props != null)
                    foreach (var kv in node.Props) map[kv.Key] = kv.Value != null ? (kv.Value.AsString ?? "") : "";
            }
            catch (Exception ex) { Fault.Note("TbIssued.Map", ex); }
            return map;
        }

        /// <summary>
        /// The date words for the status stamp: "18 JUL 2026", month shortened so the words stay
        /// readable at this size. A date that does not read comes back as it was.
        /// </summary>
        public static string DateWords(string iso)
        {
            // Only these three exact forms are accepted; any other text, including local date
            // formats, is returned as it came.
            if (DateTime.TryParseExact((iso ?? "").Trim(), new[] { "yyyy-MM-dd", "yyyy-MM-dd HH:mm", "yyyy-MM-ddTHH:mm:ss" },
                                       System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime d))
                return d.ToString("d MMM yyyy", System.Globalization.CultureInfo.InvariantCulture).ToUpperInvariant();
            // Null comes back as "", never null.
            return iso ?? "";
        }

        /// <summary>The four roles a title block carries, in the order a title block carries them.</summary>
        public static readonly string[] SetRoles = { "Designed By", "Drawn By", "Checked By", "Approved By" };
    }

    /// <summary>One piece of TEXT in a measured Drawing: point, size, alignment (−1 by default)
    /// and whether it is underlined.</summary>
    public sealed class TbLooseWord
    {
        public string Text = "";
        public double X, Y, H;
        public int    Align = -1;
        public bool   Underlined;
        public string Style = "";      // the STYLE NAME the words are on
        public double Wf = 1.0;        // its WIDTH FACTOR
    }

    /// <summary>One loose Thing in the drawing: a chord from one point to another, its rotation,
    /// and whether it is an OLE object.</summary>
    public sealed class TbLooseThing
    {
        public string Name = "";
        public double X1, Y1, X2, Y2, Rot;
        public bool   Ole;
    }

    /// <summary>Everything Drawing produced, as the LIBRARY's own language: the same lines, words and
    /// things the measure lift sets — so the ASK dialogue, the library and the reader all see ONE sheet.</summary>
    public sealed class TbLooseInput
    {
        public List<TbSeg> Lines = new List<TbSeg>();                    // already flipped to Y‑up
        public List<TbLooseWord> Words = new List<TbLooseWord>();        // already flipped
        public List<TbLooseThing> Things = new List<TbLooseThing>();     // already flipped
        public int    InsUnits = -1;                                     // $INSUNITS — the DRAWING's own unit
        public string FileName = "";
    }

    /// <summary>One outlined box in the landscape frame, in millimetres — read from the sheet's own drawing.
    /// TitleBlocks.Discover writes these during "Save Template"; GuidedBuilder turns them into questions.</summary>
    public sealed class TbBox
    {
        public string Id = "";
        // What the BOX says on the sheet. Read during "Save Template" and stored with the box.
        public string Name = "";
        public double X, Y, W, H;          // opposite‑corner rectangle, Y‑up
        public double Turn;                // rotation
        public double SitHeight;
        public double SitEdge;
        public string Group  = "project";  // project | sheet | issue | signatory | titling | decoration
        public string Label = "";          // the printed label beside the empty part, e.g. "Drawn by:"
        public string Value = "";          // plain text found at save time, if any
        public string ComesFrom = "";      // the source to bind this box to, e.g. "Project ▸ Drawn By"
        public string TypedIn = "";        // manual value, for boxes that have no source yet
        public string Was = "";
        public double TextMm = 2.5;        // tagged MText height measured at save time; default for hand drawn
        public bool   Must = true;         // false ⇒ this box will print NOTHING
        public string Asked = "";          // the question this box asks, as it would be read out
        public string AskKey = "";         // grouping key: boxes asking for the same thing share it

        // "words" ⇒ the text IS the box. Anything else ⇒ a THING, which is drawn first and the words go
        // beside it: the number into its cells, the keyplan under its own drawing.
        public string Kind = "words";   // words | number | keyplan
        public int    Cell = -1;
        public int    SitAlign = -1;
        public string SitStyle = "";
        public double SitWidth = 1.0;

        /// <summary>
        /// Every field is a string or a value type, so the shallow copy can be changed without
        /// touching the original.
        /// </summary>
        public TbBox Copy() { return (TbBox)MemberwiseClone(); }
    }

    /// <summary>What the picker saw in the sheet it was chosen on: the sheet's own frame, the
    /// strip at its left edge where the block should stand, and the outlines found there.</summary>
    public sealed class TbCameIn
    {
        public double FrameW, FrameH;                    // the frame's paper size, landscape (mm)
        public double StripW, StripH;                    // the actual usable area (can shrink for a detail view)
        public double StripX0, StripTop;                 // where the actual usable area sits — reporting only
        public string Refused;                           // why, if the picker did not hand anything over
        public List<TbBox> Boxes = new List<TbBox>();    // Measurement Check's boxes: picture coords, TOP‑LEFT
        public string Paper = "";                        // the STANDARD paper size, if one is identifiable ("A1")
        public List<string[]> Rows = new List<string[]>();   // the supersession table, if one is in the sheet
        public string FileName = "";
        public int    Labels, Underlined, Grips, Oles, LeftOut;   // what Drawing's reader found

        /// <summary>
        /// Only boxes of kind "number" are counted, so each cell of a drawing number counts once.
        /// </summary>
        public int NumberCells { get { return Boxes.Count(b => b.Kind == "number"); } }
        /// <summary>
        /// Boxes sharing an AskKey count as one question. An Asked value of null would throw here,
        /// so it must stay "" when unset.
        /// </summary>
        public int AskedCount  { get { return Boxes.Where(b => b.Asked.Length > 0).Select(b => b.AskKey).Distinct().Count(); } }
        public string Count    { get { return Boxes.Count + " boxes read · " + AskedCount + " asked"; } }
    }
}
