using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// One annotation style: a text height, a dimension, a leader or a table — or a line style of
    /// the sheet border's family (section cut, match line, hidden, centre). PaperMm is the height
    /// on the printed page; the height a style takes on the ground follows from the plot scale:
    /// PaperMm × scale ÷ mm per unit. Bold is true for the two largest rungs (view titles and
    /// sheet titles) and a style's UsedFor names what it is for.
    /// </summary>
    public class AnnoStyle
    {
        public string Family = AnnoStandard.Text;  /// Text · Dimension · Leader · Table · Line
        public string Name = "";                   /// the ladder rung (LS-3.5) or the kind (LS-DIM, LS-NOTE)
        public string OfficeName = "";             /// when a project renames it in its drawing
        public string Font = "Arial";              /// a text style's font
        public double PaperMm;                     /// its height on the page: 1.8 · 2.5 · 3.5 · 5 · 7
        public bool Bold;
        public string TextStyle = "";              /// a dimension, leader or table's text style
        public string Linetype = "";               /// a line style's linetype
        public string Weight = "";                 /// a line style's lineweight: 0.25 · 0.70/0.25
        public double Arrow;                       /// arrowhead length, paper mm
        public string UsedFor = "";
        public int Sort;                           /// the order the styles are listed in

        public double Width = 1.0;                 /// a text style's width factor
        public int Annotative = -1;                /// per annotation type; -1 means the family decides

        /// <summary>Which drawing-database style name this maps to (office rename wins).</summary>
        public string DrawingName => !string.IsNullOrWhiteSpace(OfficeName) ? OfficeName.Trim() : Name;

        public AnnoStyle Copy() { return (AnnoStyle)MemberwiseClone(); }

        public bool SameAs(AnnoStyle o)
        {
            if (o == null) return false;
            // Strings compare trimmed and without regard to case; a width of zero or less counts
            // as 1, so an unset width equals the default.
            return Eq(Family, o.Family) && Eq(Name, o.Name) && Eq(OfficeName, o.OfficeName)
                && Eq(Font, o.Font) && Math.Abs(PaperMm - o.PaperMm) < 0.000001 && Bold == o.Bold
                && Eq(TextStyle, o.TextStyle) && Eq(Linetype, o.Linetype) && Eq(Weight, o.Weight)
                && Math.Abs(Arrow - o.Arrow) < 0.000001
                && Math.Abs(WidthOr1(Width) - WidthOr1(o.Width)) < 0.000001
                && Annotative == o.Annotative;
        }

        static bool Eq(string a, string b)
        {
            return string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
        }

        internal static double WidthOr1(double w) { return w > 0 ? w : 1.0; }
    }

    /// <summary>
    /// The annotation standard — the written names of the text heights, dimensions, leaders and
    /// tables a landscape drawing is annotated with. No geometry and no CAD type lives here: every
    /// word a command shows and every rule a test checks is a decision in this file.
    /// </summary>
    public static class AnnoStandard
    {
        /// families
        public const string Text = "Text";
        public const string Dimension = "Dimension";
        public const string Leader = "Leader";
        public const string Table = "Table";
        public const string Line = "Line";

        public static readonly string[] Families = { "Text", "Dimension", "Leader", "Table", "Line" };

        /// the names the office standard is written in
        public const string Dim = "LS-DIM";            /// dimensions · setting-out dimensions (replaces LS_SETOUT)
        public const string TableStyle = "LS-TABLE";   /// tables & legends: cells LS-2.5 / LS-1.8, titles LS-3.5
        public const string Note = "LS-NOTE";          /// text leaders & labels: a dot and a 3 mm landing
        public const string Level = "LS-LEVEL";        /// level marks (FFL FGL TW BW IL EL TOC)
        public const string Keynote = "LS-KEYNOTE";    /// keynotes: the number at 2.5 mm
        public const string Section = "LS-SECTION";    /// section, elevation and detail marks' letters

        /// the words a tech sees on the chip
        public const string ShowChipWords = "Annotation Styles Not As the Standard";
        public const string PageWord = "Annotation";
        /// the finding's title and its fix
        public const string RowWhat = "Annotation Styles Differ From the Standard";
        public const string RowFix = "Write the Annotation Styles";
        public const string PageTip = "The office's annotation standard: one text-height ladder, the dimension, leader and table styles and the line styles every suite tool draws in. A project may differ.";

        /// The drawing already holds the standard — Write the Annotation Styles' empty outcome, one line under the table.
        public const string Nothing = "The drawing in front already holds the annotation standard.";

        /// <summary>
        /// Whether this style is drawn annotative. Tri-state: -1 means the family decides (a dimension
        /// or leader is annotative, and so is any style named as a note, level, keynote or section mark);
        /// 0 and 1 are the per-type answers.
        /// </summary>
        public static bool AnnotativeOf(AnnoStyle a)
        {
            if (a == null) return false;
            if (a.Annotative == 0) return false;
            if (a.Annotative == 1) return true;
            // A family decides only when Annotative is -1; 0 and 1 above override it even for a
            // dimension or leader.
            if (a.Family == Dimension || a.Family == Leader) return true;
            string n = a.Name ?? "";
            return n == Note || n == Level || n == Keynote || n == Section;
        }

        /// <summary>The rung's style name — LS-3.5, LS-1.8.</summary>
        public static string RungName(double mm)
        {
            // "0.##" drops trailing zeros, so 5.0 gives LS-5, and invariant culture keeps the
            // point whatever the machine's locale.
            return "LS-" + mm.ToString("0.##", CultureInfo.InvariantCulture);
        }

        /// <summary>The standard's own paper heights: the five rungs of the ladder.</summary>
        public static readonly double[] Ladder = { 1.8, 2.5, 3.5, 5.0, 7.0 };

        public static List<AnnoStyle> Defaults()
        {
            var o = new List<AnnoStyle>();
            int s = 0;
            // Sort follows the order of the add calls, starting at zero.
            Action<AnnoStyle> add = a => { a.Sort = s++; o.Add(a); };

            add(new AnnoStyle { Family = Text, Name = RungName(1.8), PaperMm = 1.8, UsedFor = "table cells, small print" });
            add(new AnnoStyle { Family = Text, Name = RungName(2.5), PaperMm = 2.5, UsedFor = "notes, levels, tags, dimensions, title block cells" });
            add(new AnnoStyle { Family = Text, Name = RungName(3.5), PaperMm = 3.5, UsedFor = "area names, mark letters, table titles" });
            add(new AnnoStyle { Family = Text, Name = RungName(5.0), PaperMm = 5.0, Bold = true, UsedFor = "view titles" });
            add(new AnnoStyle { Family = Text, Name = RungName(7.0), PaperMm = 7.0, Bold = true, UsedFor = "sheet titles, big marks" });

            add(new AnnoStyle { Family = Dimension, Name = Dim, PaperMm = 2.5, TextStyle = RungName(2.5), Arrow = 2.0, UsedFor = "dimensions, setting-out dimensions (replaces LS_SETOUT); decimals by unit" });
            add(new AnnoStyle { Family = Leader, Name = Note, PaperMm = 2.5, TextStyle = RungName(2.5), Arrow = 1.5, UsedFor = "notes and labels: a dot and a 3 mm landing" });
            add(new AnnoStyle { Family = Leader, Name = Level, PaperMm = 2.5, TextStyle = RungName(2.5), Arrow = 1.5, UsedFor = "level marks (FFL FGL TW BW IL EL TOC)" });
            add(new AnnoStyle { Family = Leader, Name = Keynote, PaperMm = 2.5, TextStyle = RungName(2.5), Arrow = 1.5, UsedFor = "keynotes: the number 2.5 mm" });
            add(new AnnoStyle { Family = Leader, Name = Section, PaperMm = 3.5, TextStyle = RungName(3.5), Arrow = 2.5, UsedFor = "section, elevation and detail marks' letters" });

            add(new AnnoStyle { Family = Table, Name = TableStyle, PaperMm = 2.5, TextStyle = RungName(2.5), UsedFor = "tables and legends: cells LS-1.8 / LS-2.5, titles LS-3.5" });

            // The section line shares the name LS-SECTION with the section leader, which Faults
            // allows because the two belong to different families.
            add(new AnnoStyle { Family = Line, Name = Section, Linetype = "PHANTOM2", Weight = "0.70/0.25", UsedFor = "section cut line: heavy ends, thin middle" });
            add(new AnnoStyle { Family = Line, Name = "LS-MATCH", Linetype = "PHANTOM2", Weight = "0.50", UsedFor = "match lines" });
            add(new AnnoStyle { Family = Line, Name = "LS-HIDDEN", Linetype = "HIDDEN2", Weight = "0.25", UsedFor = "hidden and below" });
            add(new AnnoStyle { Family = Line, Name = "LS-CENTRE", Linetype = "CENTER2", Weight = "0.18", UsedFor = "centre lines" });
            add(new AnnoStyle { Family = Line, Name = "LS-BOUNDARY", Linetype = "DIVIDE2", Weight = "0.35", UsedFor = "site and enlargement boundaries" });
            add(new AnnoStyle { Family = Line, Name = "LS-TPZ", Linetype = "DASHED2", Weight = "0.35", UsedFor = "tree protection zones" });

            return o;
        }

        /// <summary>
        /// The old names the standard folds into its own: LS-TB and LS_TABLE are the 2.5 rung,
        /// LS_SETOUT the old dimension.
        /// </summary>
        public static readonly KeyValuePair<string, string>[] Folded =
        {
            new KeyValuePair<string, string>("LS-TB", RungName(2.5)),
            new KeyValuePair<string, string>("LS_TABLE", RungName(2.5)),
            new KeyValuePair<string, string>("LS_SETOUT", Dim),
        };

        /// <summary>
        /// The styles the standard never writes and detection keeps apart.
        /// </summary>
        public static readonly string[] KeptOutside = { "LS_CALLOUT", "LS_COORDTAG" };

        /// <summary>The name an old style folds into; null for a name the standard never wrote.</summary>
        public static string FoldOf(string oldName)
        {
            foreach (var kv in Folded)
                if (string.Equals(kv.Key, oldName, StringComparison.OrdinalIgnoreCase)) return kv.Value;

            return null;
        }

        /// <summary>The rung a measured height is written against — the smallest gap wins, the floor keeps its name.</summary>
        public static double NearestRung(double mm)
        {
            double best = Ladder[0];

            foreach (double r in Ladder)
                if (Math.Abs(r - mm) < Math.Abs(best - mm)) best = r;

            return best;
        }

        /// <summary>
        /// Each rung of the ladder onto the office's own Text style nearest to it, within 0.3 mm;
        /// a rung with no style that close keeps no entry.
        /// </summary>
        public static Dictionary<string, string> MapOfficeNames(IEnumerable<KeyValuePair<string, double>> office)
        {
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Heights of zero or less and blank names are dropped before matching so they can
            // never claim a rung.
            var seen = new List<KeyValuePair<string, double>>((office ?? Enumerable.Empty<KeyValuePair<string, double>>())
                .Where(k => k.Value > 0 && !string.IsNullOrWhiteSpace(k.Key))
                .OrderBy(k => k.Key, StringComparer.OrdinalIgnoreCase));
            foreach (double r in Ladder)
            {
                // Within 0.3 mm, the closest office style wins; a tie keeps the name that sorts
                // first, since seen is ordered by name and OrderBy is stable. For example, with
                // 3.3 and 3.7 both present for rung 3.5, the one whose name sorts first is kept.
                var key = seen.Where(k => Math.Abs(k.Value - r) <= 0.300000001).OrderBy(k => Math.Abs(k.Value - r)).FirstOrDefault();
                // FirstOrDefault on a pair type returns a pair with a null key when nothing is
                // close, so a null-key check is how "no match" is detected.
                if (!string.IsNullOrEmpty(key.Key)) map[RungName(r)] = key.Key.Trim();
            }
            return map;
        }

        /// <summary>
        /// The defects a standard carries — kept in Core so the suite agrees on what is wrong with
        /// it: a style off the ladder, a paper height with no height, a dimension, leader or
        /// table holding words in no rung's text style, two names for one family, an empty standard.
        /// </summary>
        public static List<string> Faults(IList<AnnoStyle> std)
        {
            var gripes = new List<string>();
            if (std == null || std.Count == 0) { gripes.Add("The standard is empty."); return gripes; }

            // Duplicates are keyed by family plus the upper-cased drawing name, so a Text and a
            // Line style may share a name, and an office rename can collide with another style's
            // name.
            foreach (var g in std.GroupBy(a => a.Family + "|" + (a.DrawingName ?? "").ToUpperInvariant()))
                if (g.Count() > 1) gripes.Add("Two " + g.First().Family + " styles are called " + g.First().DrawingName + ".");

            // Rungs are the Text styles' own names, not their office renames, so TextStyle must
            // name the rung as the standard writes it.
            var rungs = new HashSet<string>(std.Where(a => a.Family == Text).Select(a => a.Name), StringComparer.OrdinalIgnoreCase);
            foreach (var a in std)
            {
                // A nameless style skips its other checks so that no message is built around an
                // empty name.
                if (string.IsNullOrWhiteSpace(a.Name)) { gripes.Add("A " + a.Family + " style has no name."); continue; }

                if (a.Family == Text && !Ladder.Any(r => Math.Abs(r - a.PaperMm) < 0.000001))
                    gripes.Add(a.Name + " is " + Mm(a.PaperMm) + " mm, not on the ladder (1.8 · 2.5 · 3.5 · 5 · 7).");
                // Line styles carry no paper height, so only the other families must have one.
                if (a.Family != Line && a.PaperMm <= 0) gripes.Add(a.Name + " has no paper height.");
                if ((a.Family == Dimension || a.Family == Leader || a.Family == Table)
                    && !rungs.Contains(a.TextStyle ?? ""))
                    gripes.Add(a.Name + " draws its words in " + (string.IsNullOrWhiteSpace(a.TextStyle) ? "no text style" : a.TextStyle) + ", which is not a rung of the ladder.");
                if (a.Family == Line && string.IsNullOrWhiteSpace(a.Linetype)) gripes.Add(a.Name + " has no linetype.");
            }
            return gripes;
        }

        /// <summary>Which of a project's styles differ from the office standard.</summary>
        public static List<string> Differs(IList<AnnoStyle> office, IList<AnnoStyle> project)
        {
            var reads = new List<string>();
            if (project == null) return reads;

            foreach (var p in project)
            {
                // The match is on Name, not DrawingName, so a project that only renames a style
                // still compares against the office's style of that name.
                var o = office == null ? null : office.FirstOrDefault(x => x.Family == p.Family &&
                    string.Equals(x.Name, p.Name, StringComparison.OrdinalIgnoreCase));
                // A project style with no office counterpart is reported the same as one that
                // differs.
                if (o == null || !o.SameAs(p)) reads.Add(p.Name);
            }
            return reads;
        }

        /// <summary>
        /// The text height a drawing's annotation scale makes a paper height: paper mm × the plot
        /// scale ÷ mm per unit. 1:50 puts 2.5 paper mm at 125 mm on the ground behind a 1:1 title block.
        /// </summary>
        public static double Ground(double paperMm, double plotScale, double mmPerUnit)
        {
            if (plotScale <= 0 || mmPerUnit <= 0) return 0;

            return paperMm * plotScale / mmPerUnit;
        }

        /// <summary>A number the way the words read — 2.5, not 2.5000001.</summary>
        public static string Mm(double v)
        {
            return v.ToString("0.##", CultureInfo.InvariantCulture);
        }

        public class Held
        {
            public string Family, Name, Font;     /// the style's font, as the drawing holds it
            public double PaperMm;                /// the text height
            public double Arrow;                  /// the dimension's arrowhead length
            public bool Bold;                     /// whether the font is a bold lettering
            public bool Missing;                  /// the drawing holds no style by this name
            public string TextStyle, Linetype;    /// the text style a dimension, leader or table draws its words through; the linetype of a line style
        }

        /// <summary>
        /// What a drawing's own styles read as against the standard — the words the inspector
        /// shows: which are missing, and which hold a font, heights or a bold the standard does not.
        /// </summary>
        public static List<string> Drift(IList<AnnoStyle> std, IList<Held> held)
        {
            var reads = new List<string>();
            foreach (var kv in DriftEach(std, held)) reads.Add(kv.Value);

            return reads;
        }

        /// <summary>
        /// The same reads keyed by the standard's style — so a read can treat one difference apart
        /// from another.
        /// </summary>
        public static List<KeyValuePair<AnnoStyle, string>> DriftEach(IList<AnnoStyle> std, IList<Held> held)
        {
            var reads = new List<KeyValuePair<AnnoStyle, string>>();
            if (std == null) return reads;

            foreach (var a in std)
            {
                if (a == null) continue;

                // The drawing is searched by DrawingName, so an office rename is looked for under
                // its renamed name.
                var h = held == null ? null : held.FirstOrDefault(x => x != null &&
                    x.Family == a.Family && string.Equals(x.Name, a.DrawingName, StringComparison.OrdinalIgnoreCase));
                // A style not found, or one flagged Missing, yields only the missing read; the
                // other comparisons are skipped.
                if (h == null || h.Missing) { reads.Add(new KeyValuePair<AnnoStyle, string>(a, a.DrawingName + " missing")); continue; }

                var gripes = new List<string>();
                if (a.Family == Text)
                {
                    if (!string.Equals((h.Font ?? "").Trim(), (a.Font ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
                        gripes.Add("font " + (string.IsNullOrWhiteSpace(h.Font) ? "unknown" : h.Font) + ", not " + a.Font);
                }
                if (a.Family == Text && h.Bold != a.Bold) gripes.Add(a.Bold ? "not bold" : "bold");
                if (a.Family == Dimension || a.Family == Leader)
                {
                    if (Math.Abs(h.PaperMm - a.PaperMm) > 0.01) gripes.Add("text " + Mm(h.PaperMm) + " mm, not " + Mm(a.PaperMm) + " mm");
                }
                if (a.Family == Dimension || a.Family == Leader)
                {
                    // An arrow of zero in the standard means no arrow is checked, as for tables
                    // and text.
                    if (a.Arrow > 0 && Math.Abs(h.Arrow - a.Arrow) > 0.01) gripes.Add("arrow " + Mm(h.Arrow) + " mm, not " + Mm(a.Arrow) + " mm");
                }
                if (a.Family == Line)
                {
                    if (!string.Equals((h.Linetype ?? "").Trim(), (a.Linetype ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
                        gripes.Add("linetype " + (string.IsNullOrWhiteSpace(h.Linetype) ? "none" : h.Linetype) + ", not " + a.Linetype);
                }

                // A style with no difference adds no read, so an empty list means the drawing
                // holds the standard.
                if (gripes.Count > 0) reads.Add(new KeyValuePair<AnnoStyle, string>(a, a.DrawingName + " " + string.Join(", ", gripes.ToArray())));
            }
            return reads;
        }

        /// <summary>
        /// Whether this style's words can be worn by the annotation the tech lit — a line style carries
        /// no words, and a style the drawing does not hold has nothing here to be written into.
        /// </summary>
        public static bool Wearable(AnnoStyle a, string words)
        {
            if (a == null || a.Family == Line) return false;

            // Wearable depends on the " missing" suffix that DriftEach writes; changing that
            // wording in one place without the other breaks it.
            return words == null || !words.EndsWith(" missing", StringComparison.Ordinal);
        }

        /// <summary>
        /// The one reading Light shows answers with: what is lit and the styles it wears, stated as
        /// what is true here — never CAD words, never a promise about the route.
        /// </summary>
        public static string ShowLit(string sheet, int texts, int dims, int leaders, int tables, IList<string> styles)
        {
            var parts = new List<string>();
            if (texts > 0) parts.Add(texts + (texts == 1 ? " text" : " texts"));
            if (dims > 0) parts.Add(dims + (dims == 1 ? " dimension" : " dimensions"));
            if (leaders > 0) parts.Add(leaders + (leaders == 1 ? " leader" : " leaders"));
            if (tables > 0) parts.Add(tables + (tables == 1 ? " table" : " tables"));
            // With no count over zero the list reads "nothing"; with two or more, the last joins
            // with "and", for example "3 texts, 1 dimension and 2 leaders".
            string lit = parts.Count <= 1 ? (parts.Count == 1 ? parts[0] : "nothing")
                : string.Join(", ", parts.GetRange(0, parts.Count - 1).ToArray()) + " and " + parts[parts.Count - 1];

            return "Lit in " + (string.IsNullOrEmpty(sheet) ? "this drawing" : sheet) + ": " + lit + " wearing " + Names(styles) + " — Esc clears the light.";
        }

        /// <summary>
        /// The answer when Light has nothing to light — no annotation in the drawing is drawn with the
        /// styles called wrong, and the words say which ones and why there is nothing to show.
        /// </summary>
        public static string ShowNothing(string sheet, IList<string> drift)
        {
            var reads = drift ?? new List<string>();
            // At most three drift reads are named, then "+ n more": six reads show three and "+ 3
            // more".
            return "Nothing in " + (string.IsNullOrEmpty(sheet) ? "this drawing" : sheet) + " is drawn with the styles not as the standard ("
                + string.Join("; ", reads.Take(3).ToArray()) + (reads.Count > 3 ? "; + " + (reads.Count - 3) + " more" : "")
                + ") — nothing to light. Write the Annotation Styles puts the styles themselves right.";
        }

        static string Names(IList<string> n)
        {
            if (n == null || n.Count == 0) return "a style not as the standard";
            if (n.Count == 1) return n[0];
            // Up to four names are listed in full; five or more show three and a count, for
            // example seven gives "a, b, c and 4 more".
            return n.Count <= 4
                ? string.Join(", ", n.Take(n.Count - 1).ToArray()) + " and " + n[n.Count - 1]
                : string.Join(", ", n.Take(3).ToArray()) + " and " + (n.Count - 3) + " more";
        }

        /// <summary>The result line — present tense, what the names are now.</summary>
        public static string Brought(int n)
        {
            // Zero written styles gives the Nothing sentence instead of a count.
            return n == 0 ? Nothing : "Write the Annotation Styles · " + n + (n == 1 ? " style" : " styles") + " written · one Ctrl+Z.";
        }

        /// <summary>
        /// One style per line, fourteen tab-separated fields in a fixed order that Unpack reads by
        /// position; reordering the fields breaks every saved standard.
        /// </summary>
        public static string Pack(IEnumerable<AnnoStyle> std)
        {
            var b = new StringBuilder();

            foreach (var a in std ?? Enumerable.Empty<AnnoStyle>())
            {
                if (a == null) continue;

                // Every text field goes through Esc because a tab separates fields and a newline
                // separates styles; a raw one in a name would split the line.
                b.Append(Esc(a.Family)).Append('\t').Append(Esc(a.Name)).Append('\t').Append(Esc(a.OfficeName)).Append('\t').Append(Esc(a.Font))
                 .Append('\t').Append(a.PaperMm.ToString("R", CultureInfo.InvariantCulture)).Append('\t').Append(a.Bold ? "1" : "0")
                 .Append('\t').Append(Esc(a.TextStyle)).Append('\t').Append(Esc(a.Linetype)).Append('\t').Append(Esc(a.Weight))
                 .Append('\t').Append(a.Arrow.ToString("R", CultureInfo.InvariantCulture)).Append('\t').Append(Esc(a.UsedFor))
                 .Append('\t').Append(a.Sort.ToString(CultureInfo.InvariantCulture))
                 .Append('\t').Append(AnnoStyle.WidthOr1(a.Width).ToString("R", CultureInfo.InvariantCulture))
                 .Append('\t').Append(a.Annotative.ToString(CultureInfo.InvariantCulture)).Append('\n');
            }
            return b.ToString();
        }

        /// <summary>
        /// Reads what Pack writes, skipping empty and short lines; an empty or null text gives an
        /// empty list, never null.
        /// </summary>
        public static List<AnnoStyle> Unpack(string text)
        {
            var std = new List<AnnoStyle>();
            if (string.IsNullOrEmpty(text)) return std;

            foreach (var line in text.Split('\n'))
            {
                if (line.Length == 0) continue;

                var f = line.Split('\t');
                // A line with fewer than twelve fields is skipped outright rather than half read,
                // so a truncated line never yields a style with shifted columns.
                if (f.Length < 12) continue;

                double mm, arrow; int sort;
                // A field that fails to parse leaves its value at zero; Faults then reports a zero
                // paper height as "has no paper height" for every family but Line.
                double.TryParse(f[4], NumberStyles.Float, CultureInfo.InvariantCulture, out mm);
                double.TryParse(f[9], NumberStyles.Float, CultureInfo.InvariantCulture, out arrow);
                int.TryParse(f[11], NumberStyles.Integer, CultureInfo.InvariantCulture, out sort);

                std.Add(new AnnoStyle
                {
                    Family = Un(f[0]), Name = Un(f[1]), OfficeName = Un(f[2]), Font = Un(f[3]), PaperMm = mm, Bold = f[5] == "1",
                    TextStyle = Un(f[6]), Linetype = Un(f[7]), Weight = Un(f[8]), Arrow = arrow, UsedFor = Un(f[10]), Sort = sort,
                });
                // the 13th/14th columns — optional, an older sentence simply does not have them and keeps the defaults
                if (f.Length >= 14)
                {
                    double wf; int ann;
                    // A width of zero or less is ignored, matching WidthOr1, so Pack and Unpack
                    // never carry a width below or at zero.
                    if (double.TryParse(f[12], NumberStyles.Float, CultureInfo.InvariantCulture, out wf) && wf > 0) std[std.Count - 1].Width = wf;
                    // Only -1, 0 and 1 are accepted; any other number leaves the family to decide,
                    // as AnnotativeOf reads it.
                    if (int.TryParse(f[13], NumberStyles.Integer, CultureInfo.InvariantCulture, out ann) && ann >= -1 && ann <= 1) std[std.Count - 1].Annotative = ann;
                }
            }

            return std;
        }

        /// <summary>
        /// Backslashes are doubled first so that the tab and newline escapes added after them
        /// cannot be read back as something else; a carriage return is dropped, not escaped, and
        /// does not survive a round trip.
        /// </summary>
        static string Esc(string s) { return (s ?? "").Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n").Replace("\r", ""); }

        static string Un(string s)
        {
            // The fast path returns the string itself when it holds no backslash, and "" for null,
            // so Un never returns null.
            if (string.IsNullOrEmpty(s) || s.IndexOf('\\') < 0) return s ?? "";

            var b = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                // A lone backslash at the very end has nothing after it and is kept as a literal
                // backslash.
                if (s[i] == '\\' && i + 1 < s.Length)
                {
                    char c = s[++i];
                    // Any escaped character other than t or n stands for itself, so "\\\\" reads
                    // back as one backslash.
                    b.Append(c == 't' ? '\t' : c == 'n' ? '\n' : c);
                    continue;
                }
                b.Append(s[i]);
            }
            return b.ToString();
        }
    }
}
