using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// The book behind the Layer Standard — every layer the suite knows, held against the
    /// office standard it should print by, with the project's own looks laid over it.
    /// </summary>
    public static class StandardBook
    {
        /// <summary>The prefix of the settings keys that hold a project's own look for a layer — "color|linetype|weight".</summary>
        public const string ProjectPrefix = "pj_stdlayer_";

        // The group rows.
        public const string Softscape   = "Softscape";
        public const string Hardscape   = "Hardscape";
        public const string Lighting    = "Lighting";
        public const string Furniture   = "Furniture";
        public const string Sheet       = "Sheet";
        public const string SettingOut  = "Setting Out";
        public const string Access      = "Access and Walkways";
        public const string Usage       = "Usage";
        public const string Theirs      = "Theirs";

        /// <summary>Swatch pixels per millimetre of pen.</summary>
        public const double PxPerMm = 4.0;

        public const string InkKey = "layers:ink";

        // The names the controls write.
        public const string BringWord   = "Bring Them to Standard";
        /// <summary>The door prefix that brings a drawing's layers to standard.</summary>
        public const string BringDoor   = "layers:std:";

        /// <summary>"No look named here" — the look a layer falls back to.</summary>
        public const string BareColor    = "7";
        public const string BareLinetype = "Continuous";
        public const string BareWeight   = "Default";

        // ── the one agreement a layer says its look from ─────────────────────────

        public static string KeyOf(string layer)
        { return ProjectPrefix + (layer ?? "").Trim().ToLowerInvariant(); }

        /// <summary>A layer name without its external-reference prefix — the part after the last '|'.</summary>
        public static string BareLayer(string layer)
        {
            string name = (layer ?? "").Trim();
            int bar = name.LastIndexOf('|');
            if (bar < 0) return name;
            // For example, "Site|L-TREE" gives "L-TREE". A name without a bar comes back trimmed
            // and otherwise unchanged.
            return name.Substring(bar + 1).Trim();
        }

        /// <summary>The kind's row, or the tool's default layer when the row names none.</summary>
        public static string KindLayer(ToolLayer tool, string row)
        { return (row ?? "").Trim() == "" && tool != null ? tool.Default ?? "" : (row ?? "").Trim(); }

        /// <summary>A kind's layer as the office names it.</summary>
        public static string OfficeKindLayer(string domain, string kind, ToolLayer tool)
        {
            if (tool != null) return KindLayer(tool, LayerKinds.Office(domain, kind, "Plan"));
            if (string.Equals(kind, "Tags", StringComparison.OrdinalIgnoreCase))
            {
                string rows = "";
                // A failed read is noted and treated as no tag layer, so the kind table's office
                // row is used instead.
                try { rows = (Db.Library.Setting(TagLayers.LayerKey(LayerKinds.Canon(domain))) ?? "").Trim(); }
                catch (Exception ex) { Fault.Note("StandardBook — the office's tag layer was not read", ex); rows = ""; }
                if (rows.Length > 0) return rows;
            }
            return LayerKinds.Office(domain, kind, "Plan");
        }
        public static string ProjectKindLayer(string domain, string kind, ToolLayer tool)
        {
            if (tool != null) return KindLayer(tool, LayerKinds.Row(domain, kind, "Plan"));
            if (string.Equals(kind, "Tags", StringComparison.OrdinalIgnoreCase))
            {
                // A project-kept tag layer takes precedence over the kind table's row.
                string land = TagLayers.LayerFor(domain);                 // the project's own Tags layer, if it keeps one
                if (!string.IsNullOrWhiteSpace(land)) return land.Trim();
            }
            return LayerKinds.Row(domain, kind, "Plan");
        }

        /// <summary>A kind's row: the layer it is shown on, and whether the project and office differ.</summary>
        public static string KindRow(bool project, string projectLayer, string officeLayer,
                                      out bool differs, out bool officeOnly)
        {
            string proj = (projectLayer ?? "").Trim();
            string office = (officeLayer ?? "").Trim();
            differs = project && LayerKinds.Differs(proj, office);
            // "Office only" means the two differ only because the project side is empty. An empty
            // office side with a named project layer is a plain difference.
            officeOnly = differs && proj.Length == 0 && office.Length > 0;
            // When the project names no layer but the office does, the row shows the office layer
            // so the kind still has a home. Otherwise the project's layer is shown whenever a
            // project is open, even if it is empty.
            return project && !officeOnly ? proj : office;
        }

        /// <summary>One layer's look, packed for the settings store.</summary>
        public static string Pack(string color, string linetype, string weight)
        { return Clean(color) + "|" + Clean(linetype) + "|" + Clean(weight); }

        public static void Unpack(string packed, out string color, out string linetype, out string weight)
        {
            color = linetype = weight = "";
            if (string.IsNullOrWhiteSpace(packed)) return;
            // Parts past the third are ignored, and missing parts stay empty. For example,
            // "1|Dashed" gives colour 1, linetype Dashed and no weight.
            string[] bits = packed.Split('|');
            if (bits.Length > 0) color     = bits[0].Trim();
            if (bits.Length > 1) linetype  = bits[1].Trim();
            if (bits.Length > 2) weight    = bits[2].Trim();
        }

        /// <summary>
        /// Bars are removed from each part so a packed look always splits back into the same three
        /// parts.
        /// </summary>
        static string Clean(string s) { return (s ?? "").Replace("|", "").Trim(); }

        /// <summary>Whether two looks really differ. A project part that says nothing does not differ.</summary>
        public static bool Differs(string oc, string olt, string ow, string pc, string plt, string pw)
        {
            // An empty project colour or linetype never counts as a difference. The project part
            // only overrides when it names something, and names are compared without regard to
            // case.
            if ((pc ?? "").Trim().Length > 0 && !string.Equals((pc ?? "").Trim(), (oc ?? "").Trim(), StringComparison.OrdinalIgnoreCase)) return true;
            if ((plt ?? "").Trim().Length > 0 && !string.Equals((plt ?? "").Trim(), (olt ?? "").Trim(), StringComparison.OrdinalIgnoreCase)) return true;
            // Weight is compared through PenMath rather than as text, so two spellings of the same
            // pen do not count as a difference.
            if ((pw ?? "").Trim().Length > 0)
            {
                bool defaultPenP, defaultPenO;
                double p = PenMath.PenOf(pw, out defaultPenP);
                double o = PenMath.PenOf(ow, out defaultPenO);
                // A "Default" pen and an explicit pen of the same millimetres still count as
                // different. Only a numeric gap larger than 0.000001 mm counts once both are
                // explicit or both are Default.
                if (defaultPenP != defaultPenO || Math.Abs(p - o) > 0.000001) return true;
            }
            return false;
        }

        /// <summary>
        /// A swatch is never thinner than 1 px. For example, a 0.25 mm pen gives 1 px and a 0.5 mm
        /// pen gives 2 px.
        /// </summary>
        public static double SwatchPx(string weight)
        { return Math.Max(1, PenMath.PenOf(weight) * PxPerMm); }

        /// <summary>What a swatch in the book shows about how the layer prints. Default is not zero.</summary>
        public static string PrintWords(string weight, string color, bool plot = true)
        {
            if (!plot) return "never prints";
            bool defaultPen;
            double pen = PenMath.PenOf(weight, out defaultPen);
            // "Default" is shown in front of the millimetres, so a Default pen is never shown as
            // if it were an explicit width.
            return (defaultPen ? "Default " : "") + PenMath.Mm(pen) + " mm · " + InkWord(color);
        }

        /// <summary>
        /// Only colour 8 reads as grey. Every other colour, including an empty one, prints as
        /// black.
        /// </summary>
        public static string InkWord(string color)
        { return (color ?? "").Trim() == "8" ? "grey" : "black"; }

        // ── the group rows, in the order they stand ──────────────────────────────

        public static readonly string[] Groups = new string[]
        {
            Softscape, Hardscape, Lighting, Furniture, Sheet, SettingOut, Access, Usage, Theirs
        };

        /// <summary>Where a layer stands. The tool's own group wins; an unmapped layer without the suite's prefix is theirs.</summary>
        public static string GroupOf(string layer, string mappedDomain, string toolGroup)
        {
            // A non-empty tool group wins over both the mapped domain and the name.
            if (!string.IsNullOrEmpty(toolGroup)) return toolGroup;
            string dom = (mappedDomain ?? "").Trim();
            // A mapped domain only counts when it equals one of the group rows, ignoring case. Any
            // other domain falls through to the name tests.
            foreach (string g in Groups) if (string.Equals(g, dom, StringComparison.OrdinalIgnoreCase)) return g;
            if (string.Equals(dom, "Tables and Markers", StringComparison.OrdinalIgnoreCase)) return Sheet;   // whole-sheet work is Sheet here
            string upper = (layer ?? "").Trim().ToUpperInvariant();
            // Any unmapped, tool-less layer not starting with "L-" or "LS-" is someone else's. The
            // keyword tests below only run on the suite's own names.
            if (!upper.StartsWith("L-", StringComparison.Ordinal) && !upper.StartsWith("LS-", StringComparison.Ordinal)) return Theirs;
            // The order of these tests decides ties. For example, "L-TREE-LIGHT" lands in
            // Softscape because SOFT, PLNT and TREE are tested before LITE and LIGHT.
            if (upper.Contains("SOFT") || upper.Contains("PLNT") || upper.Contains("TREE")) return Softscape;
            if (upper.Contains("LITE") || upper.Contains("LIGHT")) return Lighting;
            if (upper.Contains("FURN")) return Furniture;
            if (upper.Contains("WALK") || upper.Contains("-ACC")) return Access;
            if (upper.Contains("USAGE")) return Usage;
            if (upper.Contains("SETOUT")) return SettingOut;
            if (upper.Contains("HARD") || upper.Contains("PAVE") || upper.Contains("KERB") || upper.Contains("TILE")) return Hardscape;
            // An own-prefixed layer that matches no keyword falls into Sheet rather than Theirs.
            return Sheet;                                            // own L- we have no home for yet
        }

        /// <summary>The group a tool's layer belongs to.</summary>
        public static string ToolGroup(ToolLayer t)
        {
            if (t == null) return "";
            // These are identity checks against the shared tool entries, so an equal but separate
            // ToolLayer instance is not caught here.
            if (ReferenceEquals(t, ToolLayers.SettingOut)) return SettingOut;
            if (ReferenceEquals(t, ToolLayers.UsageZones) || ReferenceEquals(t, ToolLayers.UsageMarkers)) return Usage;
            // Hardscape tools whose default layer begins L-ACC or L-WALK are shown under Access
            // and Walkways instead.
            if (string.Equals(t.Domain, Hardscape, StringComparison.OrdinalIgnoreCase)
                && (t.Default.StartsWith("L-ACC", StringComparison.OrdinalIgnoreCase)
                    || t.Default.StartsWith("L-WALK", StringComparison.OrdinalIgnoreCase)))
                return Access;
            return string.Equals(t.Domain, Sheet, StringComparison.OrdinalIgnoreCase) ? Sheet : t.Domain;
        }

        // ── the book itself ──────────────────────────────────────────────────────

        /// <summary>Every layer the standard names, with the full answer to each.</summary>
        public static List<BookLayer> Read(bool project)
        {
            var by = new Dictionary<string, BookLayer>(StringComparer.OrdinalIgnoreCase);

            System.Collections.Generic.Dictionary<string, string> mapped;
            try { mapped = LayerState.MapDomains(); }
            catch { mapped = new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); }

            var toolOf = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            System.Func<string, BookLayer> add = delegate(string name)
            {
                string n = (name ?? "").Trim();
                // Empty names and layer "0" never get a row. Callers receive null and must skip
                // it, which land() and the loops below do.
                if (n.Length == 0 || n == "0") return null;
                BookLayer hit;
                // Names are merged ignoring case, so "L-Tree" and "L-TREE" share one row, and the
                // first spelling seen is the one kept.
                if (!by.TryGetValue(n, out hit)) { hit = new BookLayer { Name = n }; by[n] = hit; }
                return hit;
            };
            System.Action<BookLayer, string> land = delegate(BookLayer b, string w)
            { if (b != null && !string.IsNullOrWhiteSpace(w) && !b.Lands.Contains(w)) b.Lands.Add(w); };

            // The tools — every kind of every item domain, and the Sheet.
            try
            {
                var checkedDomains = new List<string>(LayerKinds.ItemDomains) { Sheet };
                foreach (string domain in checkedDomains)
                foreach (string kind in LayerKinds.KindsOf(domain))
                {
                    ToolLayer tool = ToolLayers.Find(domain, kind);
                    // Prefix tools name a family of layers rather than one layer, so they are left
                    // out of the book.
                    if (tool != null && tool.Prefix) continue;
                    string office = OfficeKindLayer(domain, kind, tool);
                    // Without a project, the project side is simply the office side, so KindRow
                    // reports no difference.
                    string proj = project ? ProjectKindLayer(domain, kind, tool) : office;
                    bool det, gone;
                    BookLayer b = add(KindRow(project, proj, office, out det, out gone));
                    if (b == null) continue;
                    var bk = new BookKind { Domain = domain, Kind = kind, Office = office, Differs = det };
                    // An office-only kind is kept apart and does not add a "where it lands" line,
                    // since the project does not use that layer.
                    if (gone) b.OfficeOnly.Add(bk);
                    else { land(b, LayerKinds.KindWords(domain, kind)); b.Kinds.Add(bk); }
                    // When several tools land on the same layer, the last one read decides its
                    // group.
                    if (tool != null) toolOf[b.Name] = ToolGroup(tool);          // the tool says where the layer belongs
                }
            }
            catch (Exception ex) { Fault.Note("StandardBook.Read — the kind table was not all read", ex); }

            // Every category the library names, and the layer it inserts.
            try
            {
                foreach (Category c in Db.GetCategoriesFlat())
                {
                    BookLayer b = add(c.InsertLayer);
                    land(b, "the " + (c.Name ?? "").Trim() + " shelf");
                }
            }
            catch (Exception ex) { Fault.Note("StandardBook.Read — the categories' layers were not read", ex); }

            // The office standard itself — the names with an assigned look.
            try
            {
                foreach (StandardLayer s in Db.GetLayerStandard(false))
                {
                    BookLayer b = add(s.Name);
                    if (b == null) continue;
                    b.InStandard = true;
                    b.Description = s.Description ?? "";
                    // The office standard is read after tools and shelves, so its look and
                    // description fill rows those steps already created.
                    b.Color = s.Color ?? ""; b.Linetype = s.Linetype ?? ""; b.Weight = s.Lineweight ?? "";
                    b.Plot = s.Plot;
                }
            }
            catch (Exception ex) { Fault.Note("StandardBook.Read — the office standard was not read", ex); }

            // The look shelved for a name not in the standard.
            foreach (BookLayer b in by.Values)
            {
                // A shelved look is only used for names outside the standard, so the standard's
                // own look is never overwritten here.
                if (!b.InStandard)
                    try
                    {
                        LayerLook look = LayerState.LookFor(b.Name);
                        if (look != null)
                        {
                            b.Color = look.Color ?? ""; b.Linetype = look.Linetype ?? ""; b.Weight = look.Lineweight ?? "";
                        }
                    }
                    catch { }
                // A layer with no linetype from any source shows Continuous. Colour and weight are
                // left empty.
                if (b.Linetype.Length == 0) b.Linetype = BareLinetype;

                // The project's own look, if it keeps one.
                if (project)
                    try
                    {
                        string pc, pl, pw;
                        // A missing setting unpacks to three empty parts, which the comparison
                        // treats as "says nothing".
                        Unpack(Db.GetSetting(KeyOf(b.Name)), out pc, out pl, out pw);
                        b.PColor = pc; b.PLinetype = pl; b.PWeight = pw;
                    }
                    catch { }

                string m, grp;
                mapped.TryGetValue(b.Name, out m);
                toolOf.TryGetValue(b.Name, out grp);
                b.Group = GroupOf(b.Name, m, grp);
                // A standard row that no tool or shelf uses still shows where it lands, by its
                // description.
                if (b.Lands.Count == 0 && b.Description.Length > 0) b.Lands.Add(b.Description);
            }

            var rows = by.Values.ToList();
            rows.Sort(delegate(BookLayer a, BookLayer c)
            {
                // Array.IndexOf returns -1 for a group not in Groups, such as a tool domain
                // outside the list. Those rows sort before Softscape. Within a group, rows are
                // ordered by name, ignoring case.
                int ga = Array.IndexOf(Groups, a.Group), gb = Array.IndexOf(Groups, c.Group);
                if (ga != gb) return ga.CompareTo(gb);
                return string.Compare(a.Name, c.Name, StringComparison.OrdinalIgnoreCase);
            });
            return rows;
        }

        /// <summary>How many differences the rows hold — a layer line each, and a kind row each.</summary>
        public static int DiffCount(IEnumerable<BookLayer> rows)
        {
            return rows == null ? 0 : rows.Sum(r => (r.Differs ? 1 : 0) + r.KindsDiffer);
        }

        /// <summary>One kind's disagreement, in words.</summary>
        public static string KindDiffWords(BookKind k, bool officeOnly, string projectCode)
        {
            if (k == null) return "";
            if (officeOnly)
                return k.Label + " · the office: here · " + (string.IsNullOrWhiteSpace(projectCode) ? "the project" : projectCode.Trim()) + " says nothing";
            return k.Label + " · " + ((k.Office ?? "").Trim().Length > 0 ? "the office: " + k.Office.Trim() : "the office says nothing");
        }

        // ── the project's own standard ───────────────────────────────────────────

        public static void SetProjectLook(string layer, string color, string linetype, string weight)
        {
            string v = Pack(color, linetype, weight);
            // Three empty parts pack to "||". That is stored as an empty value, the same as
            // TakeOffice, so the project keeps no look of its own.
            Db.SetSetting(KeyOf(layer), v == "||" ? "" : v);
        }

        public static void TakeOffice(string layer)
        { Db.SetSetting(KeyOf(layer), ""); }

        /// <summary>The office's standard row with the project's look laid over it.</summary>
        public static StandardLayer ProjectStandardFor(string layer)
        {
            StandardLayer office = null;
            try { office = LayerState.StandardFor(layer); } catch { office = null; }
            string c, l, w;
            try { Unpack(Db.GetSetting(KeyOf(layer)), out c, out l, out w); } catch { c = l = w = ""; }
            // Null is returned only when the office has no row and the project keeps no look. A
            // project-only look yields a row with just the name and that look.
            if (office == null && (c + l + w).Length == 0) return null;
            // The office row is copied so that laying the project look over it never changes the
            // office's own object.
            StandardLayer s = office != null
                ? new StandardLayer { Name = office.Name, Description = office.Description, Color = office.Color,
                                      Linetype = office.Linetype, Lineweight = office.Lineweight, Plot = office.Plot,
                                      Locked = office.Locked, Frozen = office.Frozen, Off = office.Off,
                                      Transparency = office.Transparency, Sort = office.Sort }
                : new StandardLayer { Name = layer ?? "" };
            if (c.Length > 0) s.Color = c;
            if (l.Length > 0) s.Linetype = l;
            if (w.Length > 0) s.Lineweight = w;
            return s;
        }

        // ── the answer that brings a layer home ──────────────────────────────────

        /// <summary>A standard row's suggested answer — "Bring Them to Standard", and the door for the drawing it is off.</summary>
        public static bool AnswerBring(Problem p)
        {
            if (HealthPlan.StandardKindOf(p) != "layers") return false;
            // A row that already points at this drawing's Bring door is left alone, so running
            // this twice does not push the Bring answer into the second slot.
            if (string.IsNullOrEmpty(p.Path) || p.FixDoor == BringDoor + p.Path) return false;
            // The earlier answer moves to the second slot before Bring takes the first.
            p.Fix2Word = p.Fix; p.Fix2Door = p.FixDoor;          // the earlier answer, second
            p.Fix = p.FixWord = BringWord;
            p.FixDoor = BringDoor + p.Path;
            return true;
        }

        /// <summary>A drawing's pens that no longer match the suite's copy: a note, kept, not reversed.</summary>
        public static Problem InkNote(string path, IList<string> changed)
        {
            // There is nothing to note without a drawing path or at least one changed pen.
            if (string.IsNullOrEmpty(path) || changed == null || changed.Count == 0) return null;
            string name; try { name = Path.GetFileNameWithoutExtension(path); } catch { name = path; }
            string what = string.Join(" and ", changed.ToArray());
            Problem p = LayerHealth.Row("layers:ink:" + path, "style", name,
                what + " changed on this PC", null, null, path);
            // The row is only informational: its severity is Know and it carries no fix.
            p.Sev = Severity.Know; p.Fix = p.FixWord = null;          // a note, no fix
            p.Go = "Pens and Ink"; p.Door = "layers:pens:" + path;
            p.Text = name + " · " + what + (changed.Count == 1 ? " was" : " were") + " changed on this PC: kept as it is, never replaced by the suite's copy. Its sheets print with the changed pens.";
            return p;
        }

        // ── where the two lists come from, and what they mean together ───────────

        /// <summary>The office's standard with the project's own looks laid over it.</summary>
        public static List<StandardLayer> ProjectStandard()
        {
            List<StandardLayer> office = Db.GetLayerStandard(false) ?? new List<StandardLayer>();
            Dictionary<string, string> own;
            try { own = ProjectOwnLooks(); }
            catch (Exception ex) { Fault.Note("StandardBook.ProjectStandard — the project's own looks were not read", ex); return office; }
            return own.Count == 0 ? office : Overlay(office, own);
        }

        /// <summary>The project's own looks, by lower-cased layer name.</summary>
        static Dictionary<string, string> ProjectOwnLooks()
        {
            var own = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Without a current project there are no project looks, even if keys are stored.
            if (Db.GetCurrentProject() != null)
                foreach (string key in Db.SettingKeysWithPrefix(ProjectPrefix))
                {
                    string look = Db.GetSetting(key);
                    // Keys are written lower-cased by KeyOf, so the stripped suffix matches
                    // Overlay's lower-cased lookup. Empty values count as "take the office".
                    if (!string.IsNullOrWhiteSpace(look)) own[key.Substring(ProjectPrefix.Length)] = look;
                }
            return own;
        }

        public static bool OfficeImported()
        {
            try { var office = Db.GetLayerStandard(false); return office != null && office.Count > 0; }
            catch (Exception ex) { Fault.Note("StandardBook.OfficeImported — the office standard was not read", ex); return false; }
        }

        /// <summary>The Layer Standard's roster — the standard's rows, then the layers the tools, shelves and project give a look to.</summary>
        public static List<StandardLayer> JudgedStandard()
        {
            List<StandardLayer> office = ProjectStandard();
            // With no office standard imported, the roster stays empty, and Judged would also
            // return nothing.
            if (office.Count == 0) return office;
            Dictionary<string, LayerLook> looks;
            try { looks = LayerState.Looks(); } catch { looks = new Dictionary<string, LayerLook>(StringComparer.OrdinalIgnoreCase); }
            Dictionary<string, string> from, own, bare;
            try { from = LookSources(); } catch (Exception ex) { Fault.Note("StandardBook.JudgedStandard — whose layers they are was not read", ex); from = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); }
            try { own = ProjectOwnLooks(); } catch (Exception ex) { Fault.Note("StandardBook.JudgedStandard — the project's own looks were not read", ex); own = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); }
            try { bare = BareShelves(); } catch (Exception ex) { Fault.Note("StandardBook.JudgedStandard — the shelves that say no look were not read", ex); bare = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); }
            return Judged(office, looks, from, own, bare);
        }

        /// <summary>The look a shelf's layer gets when the shelf does not say one — 7 · Continuous · Default.</summary>
        public static string BareLook { get { return BareColor + " · " + BareLinetype + " · " + BareWeight; } }

        /// <summary>Every layer a library shelf inserts on without naming a look. A shelf that inserts on '0' or on no layer is left out.</summary>
        static Dictionary<string, string> BareShelves()
        {
            var full = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (Category c in Db.GetCategoriesFlat())
            {
                string ly = (c == null ? "" : c.InsertLayer ?? "").Trim();
                // The first shelf naming a layer wins. A shelf that names any part of a look is
                // left to LookSources instead.
                if (ly.Length == 0 || ly == "0" || full.ContainsKey(ly)) continue;
                if ((c.InsertColor ?? "").Trim().Length + (c.InsertLinetype ?? "").Trim().Length + (c.InsertLineweight ?? "").Trim().Length > 0) continue;
                full[ly] = "the " + (c.Name ?? "").Trim() + " shelf";
            }
            return full;
        }

        /// <summary>The joining of the roster: the standard's own rows first; then every layer with a known look the standard does not carry; then every shelf layer with no look, at the bare look; then the project's own rows that came from no list at all.</summary>
        public static List<StandardLayer> Judged(IList<StandardLayer> standard, IDictionary<string, LayerLook> looks, IDictionary<string, string> from, IDictionary<string, string> own)
        { return Judged(standard, looks, from, own, null); }

        public static List<StandardLayer> Judged(IList<StandardLayer> standard, IDictionary<string, LayerLook> looks, IDictionary<string, string> from, IDictionary<string, string> own, IDictionary<string, string> bare)
        {
            var rows = new List<StandardLayer>();
            var carried = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (StandardLayer s in standard ?? new List<StandardLayer>())
                if (s != null && !string.IsNullOrWhiteSpace(s.Name) && carried.Add(s.Name.Trim())) rows.Add(s);
            // Rows from looks, shelves and the project are only added when the standard has at
            // least one row.
            if (rows.Count == 0) return rows;

            Func<string, string, string, string, JudgedLayer> look = delegate(string name, string c, string lt, string w)
            {
                // Project looks are keyed by lower-cased name, matching KeyOf. Each non-empty
                // project part replaces the given one, part by part.
                string pc = "", pl = "", pw = "", packed; if (own != null && own.TryGetValue(name.Trim().ToLowerInvariant(), out packed)) Unpack(packed, out pc, out pl, out pw);
                string frm = null; if (from != null) from.TryGetValue(name, out frm);
                return new JudgedLayer { Name = name.Trim(), LookOnly = true, From = (frm ?? "").Trim(),      // the project's own look wins over the one given
                    Color = pc.Length > 0 ? pc : (c ?? "").Trim(), Linetype = pl.Length > 0 ? pl : (lt ?? "").Trim(), Lineweight = pw.Length > 0 ? pw : (w ?? "").Trim() };
            };
            Func<JudgedLayer, bool> haveLook = delegate(JudgedLayer j) { return j.Color.Length + j.Linetype.Length + j.Lineweight.Length > 0; };

            if (looks != null)
                foreach (var kv in looks.OrderBy(k => k.Key, StringComparer.OrdinalIgnoreCase))
                    if (!string.IsNullOrWhiteSpace(kv.Key) && kv.Key.Trim() != "0" && kv.Value != null && !carried.Contains(kv.Key.Trim()))
                    {
                        JudgedLayer j = look(kv.Key, kv.Value.Color, kv.Value.Linetype, kv.Value.Lineweight);
                        // A look-only row is added only when something in colour, linetype or
                        // weight is named after the overlay.
                        if (haveLook(j) && carried.Add(j.Name)) rows.Add(j);
                    }
            if (bare != null)
                foreach (var kv in bare.OrderBy(k => k.Key, StringComparer.OrdinalIgnoreCase))       // library data with no look — the bare look
                    if (!string.IsNullOrWhiteSpace(kv.Key) && kv.Key.Trim() != "0" && !carried.Contains(kv.Key.Trim()))
                    {
                        JudgedLayer j = look(kv.Key, BareColor, BareLinetype, BareWeight);
                        // A source already known for the layer is kept. The shelf name is only
                        // used when no source is known.
                        if (string.IsNullOrEmpty(j.From)) j.From = (kv.Value ?? "").Trim();   // say which shelf it comes from
                        // Bare shelf rows always have a look, the bare one or the project's, so no
                        // haveLook test is needed.
                        if (carried.Add(j.Name)) rows.Add(j);
                    }
            if (own != null)
                foreach (var kv in own.OrderBy(k => k.Key, StringComparer.OrdinalIgnoreCase))
                    if (!string.IsNullOrWhiteSpace(kv.Key) && kv.Key.Trim() != "0" && !carried.Contains(kv.Key.Trim()))
                    {
                        // A project-only row has no given look, so it appears only if its stored
                        // value names at least one part.
                        JudgedLayer j = look(kv.Key, "", "", "");
                        if (haveLook(j) && carried.Add(j.Name)) rows.Add(j);
                    }
            return rows;
        }

        static int _sourcesAt = -1;

        /// <summary>Every layer a shelf or a domain's tags give a look to, naming where the look comes from. Cached behind the library's stamp.</summary>
        static Dictionary<string, string> _sources;
        static Dictionary<string, string> LookSources()
        {
            // The cache is rebuilt whenever the library stamp moves. The value -1 forces the first
            // read.
            if (_sources != null && _sourcesAt == Db.LibraryStamp) return _sources;
            var from = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (Category c in Db.GetCategoriesFlat())
            {
                string ly = (c == null ? "" : c.InsertLayer ?? "").Trim();
                // Here a later shelf naming the same layer replaces an earlier one, and tag layers
                // below replace both.
                if (ly.Length > 0 && (c.InsertColor ?? "").Trim().Length + (c.InsertLinetype ?? "").Trim().Length + (c.InsertLineweight ?? "").Trim().Length > 0)
                    from[ly] = "the " + (c.Name ?? "").Trim() + " shelf";
            }
            foreach (string dom in TagLayers.Domains)
            {
                string ly = (Db.GetSetting(TagLayers.LayerKey(dom)) ?? "").Trim();
                if (ly.Length > 0 && (Db.GetSetting(TagLayers.ColorKey(dom)) ?? "").Trim().Length + (Db.GetSetting(TagLayers.LinetypeKey(dom)) ?? "").Trim().Length + (Db.GetSetting(TagLayers.WeightKey(dom)) ?? "").Trim().Length > 0)
                    from[ly] = "the " + dom + " tags";
            }
            // The stamp is read again after building, so a change during the build is recorded as
            // already seen.
            _sources = from; _sourcesAt = Db.LibraryStamp; return from;
        }

        /// <summary>The imported office standard with this project's overrides laid on top — the same layers, always.</summary>
        public static List<StandardLayer> Overlay(IList<StandardLayer> office, IDictionary<string, string> own)
        {
            var rows = new List<StandardLayer>();
            foreach (StandardLayer s in office ?? new List<StandardLayer>())
            {
                var row = new StandardLayer
                {
                    Name = s.Name, Description = s.Description, Color = s.Color, Linetype = s.Linetype,
                    Lineweight = s.Lineweight, Plot = s.Plot, Locked = s.Locked, Frozen = s.Frozen,
                    Off = s.Off, Transparency = s.Transparency, Sort = s.Sort,
                };
                if (own != null)
                {
                    string packed;
                    if (own.TryGetValue((s.Name ?? "").Trim().ToLowerInvariant(), out packed))
                    {
                        string c, l, w;
                        Unpack(packed, out c, out l, out w);
                        if (c.Length > 0) row.Color = c;
                        if (l.Length > 0) row.Linetype = l;
                        if (w.Length > 0) row.Lineweight = w;
                    }
                }
                rows.Add(row);
            }
            return rows;
        }

        /// <summary>Which standard every surface names — the project's own if there is a project, else the office.</summary>
        public static string StandardName()
        {
            string code = null;
            try
            {
                Project p = Db.GetCurrentProject();
                // A project without a code is named by its name.
                if (p != null) code = string.IsNullOrWhiteSpace(p.Code) ? p.Name : p.Code;
            }
            catch { code = null; }
            return StandardWords(code);
        }

        public static string StandardWords(string projectCode)
        {
            return string.IsNullOrWhiteSpace(projectCode) ? "the office standard" : projectCode.Trim() + "'s standard";
        }

        public static string StandardTitle()
        { string w = StandardName(); return w == "the office standard" ? "the Office Standard" : w.Replace("'s standard", "'s Standard"); }

        // ── the few small words every reader borrows ──────────────────────────────

        /// <summary>A look in plain words.</summary>
        public static string Codes(string color, string linetype, string weight)
        {
            string c = (color ?? "").Trim();
            // An empty colour reads ByLayer, colours starting with '#' are shown as they are, and
            // the rest get "colour ". An empty linetype reads Continuous and an empty weight reads
            // Default.
            return (c.Length == 0 ? "ByLayer" : c.StartsWith("#", StringComparison.Ordinal) ? c : "colour " + c)
                   + " · " + ((linetype ?? "").Trim().Length == 0 ? BareLinetype : linetype.Trim())
                   + " · " + ((weight ?? "").Trim().Length == 0 ? BareWeight : weight.Trim());
        }

        /// <summary>
        /// The invariant culture keeps the decimal point a dot. For example, 0.254 shows as "0.25"
        /// and 2.0 as "2".
        /// </summary>
        public static string Num(double v) { return v.ToString("0.##", CultureInfo.InvariantCulture); }
    }
}
