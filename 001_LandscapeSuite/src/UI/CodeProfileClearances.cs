/*
 * Turns each working-zone rule into one Code Profile key, and registers two further parts of fixed
 * furniture and planter keys, using the key and part records declared at the end. Each clearance
 * key carries a per-size editor. The editor stores a size's override in the project's profile
 * overrides and records that size in the pj_clr_sizes setting, which ClearanceTiers reads back to
 * list it. Counts of placed pieces come from a working-zone read of the active drawing, cached for
 * five seconds. Registering the clearances part also registers six preview pictures, drawn as WPF
 * paths on a supplied canvas.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using LandscapeSuite.Core;
using LandscapeSuite.Core.SiteUse;
using LandscapeSuite.Core.Types;
using LandscapeSuite.Data;
using LandscapeSuite.Drawing.SiteUse;

namespace LandscapeSuite.UI
{
    /// <summary>
    /// Furniture Clearances, this project's, as real Code Profile data.
    /// Each rule's Link, when it has one, names the key that already holds
    /// its number, so every reader reads one value with no shadow; a rule
    /// with no link owns the key above, prefixed furncl.
    /// The sizes that differ are read through ClearanceTiers.
    /// And the Catalogue of Pictures: six small drawings of their own.
    /// </summary>
    public static class CodeProfileClearances
    {
        /// <summary>
        /// Part id handed to CodeProfileParts.Register for the clearances part.
        /// </summary>
        public const string Id = "furncl";
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// The last working-zone read and the UTC time it was taken, shared by every caller of
        /// Placed. The cache is not keyed by document, so it answers for whichever drawing was
        /// active when it was filled.
        /// </summary>
        private static WorkingZoneFacts _read;
        private static DateTime _readAt = DateTime.MinValue;

        /// <summary>
        /// A linked rule reuses the key of the value it links to, so only one number exists for it.
        /// An unlinked rule takes WorkingZones' rule-wide key, built with a null size, unlike the
        /// per-size keys built in SizesThatDiffer and AddSize.
        /// </summary>
        public static string KeyOf(ZoneRule r)
        {
            if (!string.IsNullOrEmpty(r.Link)) return r.Link;
            return WorkingZones.KeyOf(r, null);
        }

        public static void Register()
        {
            // UsedBy is called once per key to fill in the placed-count text.
            var part = new CodeProfilePart
            {
                Id = Id, Name = "Furniture Clearances",
                Reads = "the working zones drawn while you place · " +
                        "Project Health ▸ Working Zones Crossed",
                UsedBy = UsedBy
            };
            foreach (var r in WorkingZones.Rules)
            {
                // Local copy that the Under lambda captures, so each key's editor is built for its
                // own rule.
                var rule = r;
                // The label joins the rule's label to its title-cased shelf. FillWhenZero is set
                // only for an unlinked rule whose default is zero or less. From is "siteuse" only
                // for a linked key.
                var key = new CodeProfileKey(KeyOf(r), r.Label + " · " + Shelf(r.Shelf),
                    r.Picture, CodeUnit.Mm, r.Words + " · drawn while you place, never printed")
                {
                    Default = r.DefaultMm,
                    FillWhenZero = r.DefaultMm <= 0 && string.IsNullOrEmpty(r.Link),
                    From = string.IsNullOrEmpty(r.Link) ? "" : "siteuse",
                    Under = refresh => SizesThatDiffer(rule, refresh)
                };
                // Keys keep the order of WorkingZones.Rules.
                part.Keys.Add(key);
            }
            // The part is registered only after all its keys are added.
            CodeProfileParts.Register(part);
            // The six pictures exist only once this method has run.
            Pictures();
        }

        /// <summary>
        /// Upper-cases the first letter of each space-separated word and leaves the rest of the
        /// word as it is. Empty words and a lone "&amp;" pass through unchanged, and null becomes
        /// an empty string. For example, "seats &amp; benches" becomes "Seats &amp; Benches" and
        /// "BBQ" stays "BBQ".
        /// </summary>
        private static string Shelf(string s)
        {
            return string.Join(" ", (s ?? "").Split(' ').Select(w =>
                w.Length == 0 || w == "&" ? w
                : char.ToUpperInvariant(w[0]) + w.Substring(1)));
        }

        /// <summary>
        /// Returns the cached read while it is under five seconds old. Otherwise the cache is
        /// cleared first, so no drawing or a failed read yields null rather than older facts.
        /// _readAt is set only after a read succeeds.
        /// </summary>
        private static WorkingZoneFacts Placed()
        {
            if (_read != null && (DateTime.UtcNow - _readAt).TotalSeconds < 5) return _read;
            _read = null;
            try
            {
                // With no active drawing the cache stays empty and null is returned, so the next
                // call reads again.
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return null;
                // The read runs under the drawing's read lock and inside a transaction that is
                // committed once WorkingZoneRead has finished.
                using (UndoGroup.ReadLock(doc))
                using (var tr = doc.Database.TransactionManager.StartTransaction())
                {
                    _read = WorkingZoneRead.Read(doc.Database, tr);
                    tr.Commit();
                }
                _readAt = DateTime.UtcNow;
            }
            catch (System.Exception ex) { Fault.Note("CodeProfileClearances — the placed furniture", ex); }
            return _read;
        }

        /// <summary>
        /// Finds the rule by comparing KeyOf, so when several rules share one linked key, the first
        /// in list order answers. An empty string means there is nothing to show: an unknown key,
        /// an unreadable drawing, no pieces on the shelf, or an error.
        /// </summary>
        private static string UsedBy(string key)
        {
            try
            {
                var r = WorkingZones.Rules.FirstOrDefault(x => KeyOf(x) == key);
                if (r == null) return "";
                var f = Placed();
                if (f == null) return "";
                // Counts the placed pieces on the rule's shelf. Three pieces on a "seats" shelf
                // give "3 placed on Seats".
                var n = f.Pieces.Count(p => WorkingZones.SameShelf(p.Shelf, r.Shelf));
                return n == 0 ? "" : n + " placed on " + Shelf(r.Shelf);
            }
            catch (System.Exception ex)
            {
                Fault.Note("CodeProfileClearances.UsedBy " + key, ex);
                return "";
            }
        }

        /// <summary>The sizes of this shelf's item that the distance names:
        /// what each reads as, the number of its own where it has one, and
        /// adding or taking one off. A size's own number wins for that size
        /// alone.</summary>
        private static FrameworkElement SizesThatDiffer(ZoneRule r, Action refresh)
        {
            // Tiers are resolved each time the editor is built, so a refresh after an add or a
            // removal shows what is now stored.
            var tiers = ClearanceTiers.Resolve();
            var st = new StackPanel { Margin = new Thickness(0, 5, 0, 0) };
            var h = new TextBlock { Text = "Sizes That Differ", FontSize = 10.5, FontWeight = FontWeights.SemiBold };
            st.Children.Add(h);
            // Each entry pairs a size id, the key, with the id of the item that has it, the value.
            var sizes = tiers.SizesThatDiffer(r);
            if (sizes.Count == 0)
                st.Children.Add(new TextBlock
                {
                    Text = "none · every size reads the number above", FontSize = 10.5,
                    TextWrapping = TextWrapping.Wrap
                });
            foreach (var kv in sizes)
            {
                var sizeId = kv.Key;
                var itemId = kv.Value;
                // The per-size key for this rule and size. Its override is read from the pj_cp_ov_
                // setting and its reason from pj_cp_why_.
                var k = WorkingZones.KeyOf(r, sizeId);
                // A missing override reads as empty text.
                var v = tiers.Setting("pj_cp_ov_" + k) ?? "";
                var row = new DockPanel { Margin = new Thickness(0, 1, 0, 1) };
                var rem = new Button
                {
                    Content = "✕", Padding = new Thickness(4, 0, 4, 0), FontSize = 10,
                    ToolTip = "Back to the number above for this size"
                };
                // Clears the project override and drops the key from the pj_clr_sizes list. The
                // refresh runs even when these fail, so the editor then shows what was actually
                // stored.
                rem.Click += (s, evt) =>
                {
                    try
                    {
                        Db.ClearJobProfileOverride(k);
                        Db.SetSetting("pj_clr_sizes",
                            ClearanceTiers.WithoutSize(Db.GetSetting("pj_clr_sizes"), k));
                    }
                    catch (System.Exception ex)
                    { Fault.Note("CodeProfileClearances — a size's number was not taken off", ex); }
                    if (refresh != null) refresh();
                };
                DockPanel.SetDock(rem, Dock.Right);
                row.Children.Add(rem);
                double n;
                // When parsing fails, n is left at 0 and the row shows zero.
                double.TryParse(v, NumberStyles.Float, Inv, out n);
                row.Children.Add(new TextBlock
                {
                    Text = SizeWords(itemId, sizeId) + " · " + MadeUnits.Said(n),
                    FontSize = 10.5, TextTrimming = TextTrimming.CharacterEllipsis,
                    Foreground = new SolidColorBrush(Color.FromRgb(0xD3, 0xA0, 0x3F)),
                    ToolTip = "This size's own number: it wins for this size alone (" +
                              Db.GetSetting("pj_cp_why_" + k) + ")"
                });
                st.Children.Add(row);
            }
            var @add = new Button
            {
                Content = "＋ An Item or Size That Differs…", Margin = new Thickness(0, 4, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Left,
                Padding = new Thickness(6, 1, 6, 1), FontSize = 10.5
            };
            // A size's number is the project's own: the question opens inside a
            // project only, and writes to the project's Code Profile, never the
            // firm's defaults.
            var has = false;
            // If the current project cannot be read, it counts as no project, and the add button
            // is disabled.
            try { has = Db.CurrentProjectId().Length > 0; }
            catch { has = false; }
            if (!has)
            {
                @add.IsEnabled = false;
                @add.ToolTip = "open a project first — a size's number is the project's own";
                // WPF does not show tooltips on disabled controls by default, so this is needed
                // for the reason to appear.
                ToolTipService.SetShowOnDisabled(@add, true);
            }
            @add.Click += (s, evt) =>
            {
                // The editor is rebuilt only when AddSize reports that a size's number was stored.
                if (AddSize(Window.GetWindow(@add), r)) if (refresh != null) refresh();
            };
            st.Children.Add(@add);
            return st;
        }

        /// <summary>
        /// Builds "item name size label". An item that is gone or a size that is not found falls
        /// back to other words, and any exception gives "a size".
        /// </summary>
        private static string SizeWords(string itemId, string sizeId)
        {
            try
            {
                var d = Db.BlockJobFirst(itemId);
                var szs = Db.GetBlockSizes(itemId) ?? new List<BlockSize>();
                var s = szs.FirstOrDefault(x => x.Id == sizeId);
                return (d != null ? d.Name : "an item no longer in the project") +
                       (s != null ? " " + s.Label : "");
            }
            catch { return "a size"; }
        }

        /// <summary>This shelf's items, the project's own, and their sizes:
        /// the choice behind the add.</summary>
        private static List<string[]> SizesOn(string shelf)
        {
            // Each entry is {item id, size id, display text}: AddSize stores the first two and
            // lists the third. Only items in the furn domain whose sub-category matches the shelf
            // are kept, and sizes with no id are skipped. An error keeps the entries found before
            // it.
            var sizes = new List<string[]>();
            try
            {
                var cats = Db.GetCategoriesFlat();
                foreach (var d in Db.GetJobBlocks() ?? new List<BlockDef>())
                    if (Domain.Of(d, cats) != "furn" ||
                        !WorkingZones.SameShelf(Domain.SubName(d.CategoryId, cats), shelf)) continue;
                    else foreach (var s in Db.GetBlockSizes(d.Id) ?? new List<BlockSize>())
                        if (!string.IsNullOrEmpty(s.Id))
                            sizes.Add(new[] { d.Id, s.Id, d.Name + " " + s.Label });
            }
            catch (System.Exception ex)
            { Fault.Note("CodeProfileClearances — the project's sizes", ex); }
            return sizes;
        }

        /// <summary>
        /// Returns true only when the override and the pj_clr_sizes entry are both written.
        /// Cancelling, no sizes, a failed parse or any error returns false.
        /// </summary>
        private static bool AddSize(Window owner, ZoneRule r)
        {
            AskWindow w;
            // Sizes are gathered before the window opens, so an empty shelf can be explained in
            // the same window.
            var sizes = SizesOn(r.Shelf);
            try
            {
                w = new AskWindow(owner, "An Item or Size That Differs · " + r.Label,
                    "Its number wins for that size alone; every other size keeps the number above. " +
                    "The project's own: the profile is untouched.",
                    "Keep Its Number");
            }
            catch (System.Exception ex)
            {
                Fault.Note("CodeProfileClearances — the question did not open", ex);
                return false;
            }
            if (sizes.Count == 0)
            {
                w.Para("No item on the *" + Shelf(r.Shelf) + "* shelf has a size in this project yet. " +
                       "Add one in Project Items first.");
                // With no sizes, confirming is gated off, so the window only informs, and false is
                // returned whatever is clicked.
                w.Gate(false, "no size on this shelf in the project");
                w.ShowDialog();
                return false;
            }
            var cb = new ComboBox { Margin = new Thickness(0, 4, 0, 6) };
            foreach (var s in sizes)
                cb.Items.Add(new ComboBoxItem { Content = s[2], Tag = s });
            // The first size is preselected, so the cast on accept always has an item.
            cb.SelectedIndex = 0;
            var num = new TextBox { Width = 120, HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 4, 0, 6) };
            var why = new TextBox { Margin = new Thickness(0, 4, 0, 0) };
            w.Para("The size, then its *" + r.Label + "* in " + MadeUnits.Word() + " (any unit may be typed):");
            w.Body.Children.Add(cb);
            var numRow = new StackPanel { Orientation = Orientation.Horizontal };
            numRow.Children.Add(num);
            numRow.Children.Add(new TextBlock { Text = " " + MadeUnits.Word(), VerticalAlignment = VerticalAlignment.Center });
            w.Body.Children.Add(numRow);
            w.Para("Why");
            w.Body.Children.Add(why);
            // Confirming is enabled only when the text parses through MadeUnits to a value above
            // zero. The gate runs on every edit and once now, so an empty box starts disabled.
            Action gate = () => { double d; w.Gate(MadeUnits.Parse(num.Text, out d) && d > 0, "type its number (over 0)"); };
            num.TextChanged += (s, evt) => gate();
            gate();
            if (w.ShowDialog() != true) return false;
            try
            {
                var sel = (string[])((ComboBoxItem)cb.SelectedItem).Tag;
                double mm;
                // The text is parsed again here because the gate does not keep its value.
                if (!MadeUnits.Parse(num.Text, out mm)) return false;
                // The override sits under the per-size key, so it applies to that size alone.
                // WithSize records the key, item and size in pj_clr_sizes for SizesThatDiffer to
                // list.
                var key = WorkingZones.KeyOf(r, sel[1]);
                Db.SetJobProfileOverride(key, mm, (why.Text ?? "").Trim());
                Db.SetSetting("pj_clr_sizes",
                    ClearanceTiers.WithSize(Db.GetSetting("pj_clr_sizes"), key, sel[0], sel[1]));
                return true;
            }
            catch (System.Exception ex)
            { Fault.Note("CodeProfileClearances — a size's number was not kept", ex); return false; }
        }

        // --- the Catalogue of Pictures --------------------------------------

        private static Brush Fz(string hex)
        {
            // Frozen brushes cannot be changed, and can be shared by every picture and used from
            // any thread.
            var b = (SolidColorBrush)new BrushConverter().ConvertFromString(hex);
            b.Freeze();
            return b;
        }

        /// <summary>
        /// Parses path mini-language data into one Path on the canvas. With dash set, the stroke is
        /// drawn 4 on and 3 off, measured in stroke-thickness units.
        /// </summary>
        private static void P(Canvas c, string data, Brush stroke,
            double w = 1.4, Brush fill = null, bool dash = false)
        {
            var p = new System.Windows.Shapes.Path
            {
                Data = System.Windows.Media.Geometry.Parse(data), Stroke = stroke,
                StrokeThickness = w, Fill = fill
            };
            if (dash) p.StrokeDashArray = new DoubleCollection { 4, 3 };
            c.Children.Add(p);
        }

        /// <summary>
        /// Created and frozen once when the class is first used, then shared by every picture
        /// below.
        /// </summary>
        private static readonly Brush W = Fz("#C9CFD6"), G = Fz("#5A626B"), A = Fz("#D3A03F"),
            Dim = Fz("#7E8791"), Pave = Fz("#3A3F46");

        private static void Pictures()
        {
            // A lit picture draws its kept band and its dimension in A; an unlit one draws them in
            // Dim.
            Func<bool, Brush> gap = lit => lit ? A : Dim;
            // legroom: a seat before a wall, the band kept clear on its face
            CodeProfileParts.RegisterPicture("clr_legroom", (c, lit) =>
            {
                // A solid piece 96 by 14, with a dashed band 24 deep directly below it. A
                // tick-ended dimension at x 150 spans the band from 28 to 52.
                P(c, "M40 14h96v14h-96Z", W, 1.2, G);
                P(c, "M40 28h96v24h-96Z", gap(lit), 1.2, null, true);
                P(c, "M150 28V52M146 28h8M146 52h8", gap(lit), 1.6);
            });
            // setback: the wall's paving and the kept band behind it
            CodeProfileParts.RegisterPicture("clr_setback", (c, lit) =>
            {
                // A filled strip along the bottom and the piece at the top. The dashed band runs
                // from 22 down to the strip at 60, while the dimension covers only its lower part,
                // 46 to 60.
                P(c, "M8 60H168V74H8Z", W, 1, Pave);
                P(c, "M40 8h96v14h-96Z", W, 1.2, G);
                P(c, "M40 22h96v38h-96Z", gap(lit), 1.2, null, true);
                P(c, "M150 46V60M146 46h8M146 60h8", gap(lit), 1.6);
            });
            // between: two pieces and the band they must keep between them
            CodeProfileParts.RegisterPicture("clr_gap", (c, lit) =>
            {
                // Two circles of radius 6, centred at x 50 and 126 with y 39. Each is drawn as two
                // half arcs, because one arc cannot close a full circle.
                foreach (var x in new[] { 50, 126 })
                    P(c, "M" + (x - 6) + " 39a6 6 0 1 0 12 0a6 6 0 1 0 -12 0", W, 1.2, G);
                // The dimension runs from 56 to 120, from the first circle's right edge (50 + 6)
                // to the second's left edge (126 − 6).
                P(c, "M56 39H120M56 35v8M120 35v8", gap(lit), 1.6);
                // Each dashed 60 by 50 box is centred on its circle: (20 + 80) / 2 = 50 and (96 +
                // 156) / 2 = 126.
                P(c, "M20 14h60v50h-60Z", gap(lit), 1, null, true);
                P(c, "M96 14h60v50h-60Z", gap(lit), 1, null, true);
            });
            // per bin: the standing space around the bin
            CodeProfileParts.RegisterPicture("clr_bin", (c, lit) =>
            {
                // A 20 by 20 piece in the middle of a 60 by 60 dashed square, leaving 20 clear on
                // each side (58 to 78 and 98 to 118).
                P(c, "M78 29h20v20h-20Z", W, 1.2, G);
                P(c, "M58 9h60v60h-60Z", gap(lit), 1.4, null, true);
            });
            // cycle stands: the spacing between stands
            CodeProfileParts.RegisterPicture("clr_cycle", (c, lit) =>
            {
                // Three thick vertical strokes, 40 apart. The dimension below spans only the first
                // pair, 48 to 88.
                foreach (var x in new[] { 48, 88, 128 })
                    P(c, "M" + x + " 14v50", W, 3);
                P(c, "M48 70H88M48 66v8M88 66v8", gap(lit), 1.6);
            });
            // table: the band kept clear around it
            CodeProfileParts.RegisterPicture("clr_table", (c, lit) =>
            {
                // A 60 by 30 piece inside a 100 by 62 dashed band, leaving 20 clear left and right
                // (38 to 58, 118 to 138) and 16 above and below (8 to 24, 54 to 70).
                P(c, "M58 24h60v30h-60Z", W, 1.2, G);
                P(c, "M38 8h100v62h-100Z", gap(lit), 1.4, null, true);
            });
        }
    }

    /// <summary>The Project Parts part's settings: what the Furniture
    /// Assembler's Parts section checks a piece against, this project's own
    /// with its default the firm's.</summary>
    public static class CodeProfilePartChecks
    {
        public const string Id = "furnparts";
        public const string PlanterSoilId = "pnsoil";

        public static void Register()
        {
            // Every key here leaves Default at 0 and FillWhenZero false, and uses the su_legroom
            // picture. UsedBy always returns empty, so no count is shown. The recline keys hold
            // degrees under CodeUnit.Count.
            CodeProfileParts.Register(new CodeProfilePart
            {
                Id = Id, Name = "Furniture Parts",
                Reads = "the Assembler's Parts section · Project Health ▸ Parts Outside Their Range",
                UsedBy = key => "",
                Keys =
                {
                    new CodeProfileKey("pc_slat_gap", "Seat Slat Gap, at Most", "su_legroom",
                        CodeUnit.Mm, "between the seat's slats"),
                    new CodeProfileKey("pc_back_lo", "Back Recline, From", "su_legroom",
                        CodeUnit.Count, "degrees from upright (95° to the seat)"),
                    new CodeProfileKey("pc_back_hi", "Back Recline, To", "su_legroom",
                        CodeUnit.Count, "degrees from upright (110° to the seat)"),
                    new CodeProfileKey("pc_back_h", "Back Height, at Least", "su_legroom",
                        CodeUnit.Mm, "above the seat"),
                    new CodeProfileKey("pc_arm_lo", "Arms Above the Seat, From", "su_legroom",
                        CodeUnit.Mm, "BS 8300-1 asks 200"),
                    new CodeProfileKey("pc_arm_hi", "Arms Above the Seat, To", "su_legroom",
                        CodeUnit.Mm, "BS 8300-1 asks 200"),
                    new CodeProfileKey("pc_knee", "Table, Clear Under the Top, at Least", "su_legroom",
                        CodeUnit.Mm, "from the seat to the top's underside"),
                    new CodeProfileKey("pc_acc_lo", "Accessible Top, From", "su_legroom",
                        CodeUnit.Mm, "a table with A Wheelchair Place (ABA 902)"),
                    new CodeProfileKey("pc_acc_hi", "Accessible Top, To", "su_legroom",
                        CodeUnit.Mm, "a table with A Wheelchair Place (ABA 902)"),
                    new CodeProfileKey("pc_soil", "Planter Soil, at Least", "su_legroom",
                        CodeUnit.Mm, "for shrubs (Ausdrain); a drainage layer asked too"),
                    new CodeProfileKey("pc_joint", "Seat Wall, a Movement Joint Every", "su_legroom",
                        CodeUnit.Length, "or less")
                }
            });
        }

        /// <summary>The Planter Cards part's soil-depth minima, one key per
        /// planting tier, this project's with its defaults the firm's.</summary>
        public static void RegisterPlanterSoil()
        {
            // Same pattern as the Parts part: three soil keys, one per planting tier, with no
            // default and an empty UsedBy.
            CodeProfileParts.Register(new CodeProfilePart
            {
                Id = PlanterSoilId, Name = "Planter Soil",
                Reads = "the Planter Card's Soil Depth · Project Health ▸ Soil Too Shallow · " +
                        "Tree Under Its Soil Minimum",
                UsedBy = key => "",
                Keys =
                {
                    new CodeProfileKey("pn_soil_gc", "Groundcover, Soil at Least", "su_legroom",
                        CodeUnit.Mm, "a planter whose deepest plant is a groundcover"),
                    new CodeProfileKey("pn_soil_shrub", "Shrub, Soil at Least", "su_legroom",
                        CodeUnit.Mm, "a planter whose deepest plant is a shrub"),
                    new CodeProfileKey("pn_soil_tree", "Tree, Soil at Least", "su_legroom",
                        CodeUnit.Mm, "a planter with a tree (a plant's own Root Depth wins)")
                }
            });
        }
    }

    /// <summary>One number the Code Profile keeps: its key, its name, the
    /// picture of what it asks, its unit, and the clause that asked it.</summary>
    public sealed class CodeProfileKey
    {
        public string Key = "";
        public string Label = "";
        public string Clause = "";
        public string Picture = "";
        /// <summary>
        /// Least and From start empty. From is set to "siteuse" only on linked clearance keys.
        /// </summary>
        public string Least = "";
        public string From = "";
        /// <summary>
        /// With the parameterless constructor, Unit keeps the enum's default value. The other
        /// constructor defaults it to Length.
        /// </summary>
        public CodeUnit Unit;
        /// <summary>The number shown when the store holds none.</summary>
        public double Default;
        /// <summary>Show the default where there is no number.</summary>
        public bool FillWhenZero;
        /// <summary>Extra editor under the number: the sizes that differ
        /// (the furniture part).</summary>
        public Func<Action, FrameworkElement> Under;

        public CodeProfileKey() { }

        public CodeProfileKey(string key, string label, string picture,
            CodeUnit unit = CodeUnit.Length, string clause = "")
        {
            // A null clause becomes empty. The other arguments are stored as given.
            Key = key; Label = label; Picture = picture; Unit = unit; Clause = clause ?? "";
        }
    }

    /// <summary>A Code Profile part's registration: its rows, and how a key's
    /// use is read.</summary>
    public sealed class CodeProfilePart
    {
        public string Id = "";
        public string Name = "";
        public string Reads = "";
        public List<CodeProfileKey> Keys = new List<CodeProfileKey>();
        /// <summary>
        /// Given a key, returns text saying where it is used. An empty string means there is
        /// nothing to show.
        /// </summary>
        public Func<string, string> UsedBy;
    }
}
