using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using Autodesk.AutoCAD.ApplicationServices;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Parts;
using LandscapeSuite.Core.Types;
using LandscapeSuite.Data;
using LandscapeSuite.Drawing;

namespace LandscapeSuite.UI
{
    /// <summary>
    /// THE SIZE CARD. Every other card presents the one size it belongs to; a
    /// maker's piece comes in several sizes and a finish is itself a size, so
    /// this one smallest unit of order, shape and listing gets a card of its own.
    /// 
    /// The picture is drawn from the part as it stands (FurnitureShapes.Geometry), so
    /// it is the size and not a hand-made copy.
    /// 
    /// LIBRARY tier — the piece's numbers in the catalogue; the project tier
    /// reads this project's own copy. Close means close.
    /// </summary>
    public partial class SizeCardWindow : Window
    {
        readonly BlockSize _live;
        readonly BlockSize _edit;
        readonly SizeCardContext _ctx;   // the project's own answers
        readonly string _ownerName;
        readonly string _itemPage;       // the maker's product page (the item, not the size)
        StackPanel _computed;            // the worked-out table
        ShapeGeom _geom;                 // the piece's outline, built once the card is read

        public bool WantsAssembler { get; private set; }

        public SizeCardWindow(BlockSize size, string ownerName, string categoryName, string itemPage)
            : this(size, ownerName, categoryName, itemPage, null) { }

        readonly string _unit = ResolveUnit();

        public SizeCardWindow(BlockSize size, string ownerName, string categoryName, string itemPage, SizeCardContext ctx)
        {
            InitializeComponent();
            Hn.FitScreen(this);
            _live = size ?? new BlockSize();
            // Every row of the card reads from this copy and never from _live, so nothing drawn
            // here writes into the caller's size.
            _edit = Copy(_live);
            _itemPage = itemPage ?? "";
            _ctx = ctx ?? new SizeCardContext();
            _ownerName = ownerName ?? "";
            // Tying the window to the AutoCAD main window keeps it above the drawing; outside a
            // running AutoCAD session the lookup can throw, and the card then opens without an
            // owner.
            try { new System.Windows.Interop.WindowInteropHelper(this).Owner = Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow.Handle; } catch { }
            OwnerText.Text = ownerName + (string.IsNullOrWhiteSpace(categoryName) ? "" : "   ·   " + categoryName)
                + (_ctx.Count > 0 ? "   ·   Size " + _ctx.Index + " of " + _ctx.Count : "");
            CloseBtn.Content = "Close";
            // The project tier has nothing to edit, so only Close is left; on the library tier the
            // button widens to fit its longer label.
            if (_ctx.ProjectTier) SaveBtn.Visibility = System.Windows.Visibility.Collapsed;
            else { SaveBtn.Content = "Edit in the Assembler\u2026"; SaveBtn.Width = double.NaN; SaveBtn.MinWidth = 150; }
            // The card is built on Loaded rather than here, after the window's resources can be
            // found; B() looks brushes up with FindResource.
            Loaded += delegate { Build(); };
        }

        /// <summary>
        /// THE PROJECT'S card — what this project's own copy says, read here.
        /// The schedule, the counts and the list are asked the same way the
        /// piece's own card asks them (CalloutPlacer.ResolveJobCodeExact).
        /// </summary>
        internal static SizeCardWindow ForProject(BlockDef def, BlockSize z, string catName)
        {
            var rows = Db.GetBlockSizes(def.Id) ?? new List<BlockSize>();
            // FindIndex gives -1 when the size is not among the item's rows, so Index becomes 0
            // and the header reads "Size 0 of N"; with no rows at all Count is 0 and the header
            // shows no size count.
            int at = rows.FindIndex(s => s.Id == z.Id);
            var ctx = new SizeCardContext { ProjectTier = true, Index = at + 1, Count = rows.Count, ItemId = def.Id };
            // The schedule code and the placements are read together; if either throws, the fault
            // is noted and the card still opens with whatever was set before it.
            try
            {
                string key = FurnitureSizes.KeyOf(z);
                ctx.ScheduleCode = CalloutPlacer.ResolveJobCodeExact(CalloutPlacer.LoadCodeCtx(), def.Id, key);
                // A failed bill read falls back to an empty list, so Placed stays 0 and the card
                // reads "not drawn yet" rather than failing.
                ctx.Placed = FurnitureList.PlacedOf(z, FurnitureList.PlacedByKey(def, JobCount.BillRows() ?? new List<CountRow>()));
            }
            catch (Exception ex) { Fault.Note("SizeCardWindow.ForProject — the project's numbers were not read", ex); }
            var state = FurnitureList.StateOf(z.Id, Db.FurnitureSizesOff(def.Id), Db.FurnitureSizesHidden(def.Id));
            // Any state other than Off or Hidden reads as Shown, so a new state added to
            // FurnitureList.State would show as Shown here.
            ctx.ListState = state == FurnitureList.State.Off ? "Off This Project" : state == FurnitureList.State.Hidden ? "Hidden" : "Shown";
            // THE MAKER'S PRODUCT PAGE is the item's, and every size and finish of
            // it carries the same link (ItemProps)
            string page = null;
            // A missing key leaves page null, and the constructor turns a null page into an empty
            // string, so no Product Page row is drawn.
            try { var props = Db.ItemProps(def.Id); if (props != null) props.TryGetValue("page_url", out page); }
            catch (Exception ex) { Fault.Note("SizeCardWindow.ForProject — the product page was not read", ex); }
            return new SizeCardWindow(z, def.Name, catName, page, ctx);
        }

        // The project's own properties beside the piece's and the size's, read
        // only — the values are typed on the Project Card
        UIElement OwnReadGroup()
        {
            // Only the project tier has its own properties, and they are read through the item, so
            // a card without an item id shows no group.
            if (_ctx == null || !_ctx.ProjectTier || string.IsNullOrEmpty(_ctx.ItemId)) return null;
            List<Db.OwnColumn> cols;
            try { cols = Db.OwnColumns("furn"); }
            catch (Exception ex) { Fault.Note("SizeCardWindow — this project's own columns are not read", ex); return null; }
            // CardLaw decides whether the group is shown for this many columns; a null column list
            // is treated the same as "not shown".
            if (cols == null || !CardLaw.OwnShown(CardLaw.Tier.Third, cols.Count)) return null;
            var table = Hn.Table(this);
            int filled = 0;
            foreach (var col in cols)
            {
                string v;
                // A null value and a failed read both become an empty string, which is drawn as
                // "—" and leaves the filled count unchanged.
                try { v = Db.OwnEffective(_ctx.ItemId, null, col.Key) ?? ""; }
                catch (Exception ex) { Fault.Note("SizeCardWindow — a custom property was not read", ex); v = ""; }
                // The filled count is the number of columns with a value, so the header shows for
                // example 2 of 5 when two of five columns have one.
                if (v.Length > 0) filled++;
                Hn.Row(this, table, col.Label ?? "",
                    v.Length > 0 ? v + (string.IsNullOrEmpty(col.Unit) ? "" : " " + col.Unit) : "—", v.Length == 0);
            }
            var body = new StackPanel();
            body.Children.Add(table);
            body.Children.Add(Hn.Hint(this, "Typed on the Project Card."));
            return Hn.Group(this, "Custom Properties", CardLaw.OwnCount(filled, cols.Count), null, body);
        }

        static BlockSize Copy(BlockSize s)
        {
            // Height is Thickness under another name, so it is copied with it.
            return new BlockSize { Id = s.Id, L = s.L, W = s.W, Thickness = s.Thickness,
                Unit = s.Unit, Sort = s.Sort, Code = s.Code, SeatHeight = s.SeatHeight,
                Weight = s.Weight, CadUrl = s.CadUrl, DatasheetUrl = s.DatasheetUrl,
                Materials = s.Materials, Finish = s.Finish, Fixing = s.Fixing,
                Capacity = s.Capacity, Diameter = s.Diameter, Shape = s.Shape,
                ShapeVals = s.ShapeVals, SeatSide = s.SeatSide,
                Construction = s.Construction, Label = s.Label };
        }

        // ---------- chrome ----------

        Brush B(string key) { return (Brush)FindResource(key); }

        // THE FOOT. A name for the state, colour never the only word.
        void Say(string s) { Say(s, false); }
        void Say(string s, bool bad)
        {
            if (FootLine != null) FootLine.Text = s ?? "";
            if (StateDot != null) StateDot.Fill = B(bad ? "HnAmber" : "HnOk");
        }

        // ---------- the card: one place the size's own name and code are set ----------
        // Called on every build, so the title, the header and the foot can never
        // disagree about what this size is called or which code it carries.

        void Title_Refresh()
        {
            string named = string.IsNullOrWhiteSpace(_edit.Label) ? FurnitureSizes.Title(_edit) : _edit.Label.Trim();
            // Code and finish are trimmed so that whitespace alone counts as empty and never adds
            // a separator to the title.
            string code = (_edit.Code ?? "").Trim();
            string finish = (_edit.Finish ?? "").Trim();
            string sched = (_ctx.ScheduleCode ?? "").Trim();
            // THE SIZE'S CODE IS READ, NEVER TYPED: the schedule naming this
            // size's key comes first, so the header says exactly what the counts
            // say — the maker's order code sits beside it, never in its place
            var codes = new List<string>();
            if (sched.Length > 0) codes.Add(sched);
            if (code.Length > 0) codes.Add(code);
            // With neither code the header shows "—" rather than an empty line.
            CodeText.Text = codes.Count > 0 ? string.Join(" · ", codes.ToArray()) : "—";
            Title = (_ctx.ProjectTier ? "Size Card · This Project" : "Size Card · Library") + "  |  " + Named(_ownerName, named)
                  + (finish.Length > 0 ? " · " + finish : "")
                  + (sched.Length > 0 ? "  ·  " + sched : code.Length > 0 ? "  ·  " + code : "");
        }

        // THE ONE NAME RULE: a size read as the piece followed by its own
        // name — "Lanyard Bag" then "Lanyard" — never doubled. An empty piece
        // name means the size's name IS the name
        internal static string Named(string owner, string size)
        {
            owner = (owner ?? "").Trim();
            size = (size ?? "").Trim();
            // An empty piece name gives the size's name alone, and an empty size name gives the
            // piece's name alone; both empty gives an empty string.
            if (owner.Length == 0) return size;
            if (size.Length == 0) return owner;
            // A size that already begins with the piece's name is kept whole, compared without
            // case: "Lanyard Bag" under "Lanyard" stays "Lanyard Bag" rather than "Lanyard Lanyard
            // Bag".
            if (size.StartsWith(owner, StringComparison.OrdinalIgnoreCase)) return size;
            return owner + " " + size;
        }

        void Build()
        {
            Host.Children.Clear();
            Title_Refresh();
            BuildRead();
        }

        // ---------- THE READ CARD ----------

        void BuildRead()
        {
            // ONE UNIT FOR THE WHOLE CARD. The lengths are stored millimetres
            // and every length, the picture's included, is shown in the
            // card's one unit.
            string k = _unit;
            var spec = Spec();
            // A size with no shape spec gets no geometry; the picture, the legend and the computed
            // table each check for that.
            _geom = spec == null ? null : FurnitureShapes.Geometry(spec);
            var jx = new StackPanel();

            // THE PIECE'S PICTURE, true to its size: MadeShapeView draws the
            // outline, the amber seat edge and the insertion point in the
            // card's unit.
            var pic = new Border { Height = 190, Margin = new Thickness(6, 4, 6, 0) };
            // The picture is redrawn on every resize at the border's current width, and skipped
            // below 40 pixels, where it would have too little room to draw.
            pic.SizeChanged += delegate { if (pic.ActualWidth >= 40) pic.Child = MadeShapeView.Draw(this, _geom, pic.ActualWidth, 190, 0, 40, 2.4, true, k); };
            jx.Children.Add(pic);

            // The legend under the picture, with the box it fills
            if (_geom != null && !_geom.Empty)
            {
                var ruft = Hn.Hint(this, "True proportion  ·  amber: the seat edge  ·  +: the insertion point  ·  its box " + MadeUnits.SetIn(k, _geom.W, _geom.H));
                jx.Children.Add(ruft);
            }

            var t = Hn.Table(this);
            var def = spec == null ? null : FurnitureShapes.Find(spec.Kind);
            Hn.Row(this, t, "Shape", spec == null ? "No shape yet"
                : FurnitureShapes.NameOf(spec.Kind) + (spec.Legacy ? " (read from its " + (spec.Kind == "circle" ? "Ø" : "Length × Width") + ")" : ""));
            if (def != null) foreach (var f in def.Fields)
                Hn.Row(this, t, f.Count ? f.Label : f.Angle ? f.Label + "  ·  °" : f.Label + "  ·  " + MadeUnits.WordOf(k),
                    f.IsLength ? FurnitureShapes.Show(spec.V(f.Key), k)
                               : spec.V(f.Key).ToString("0.###", CultureInfo.InvariantCulture));
            if (spec != null) Hn.Row(this, t, "Seat Side", string.IsNullOrEmpty(spec.Seat) ? "None" : spec.Seat);
            jx.Children.Add(t);
            // MadeUnits reports whether the project has set a unit; without one the card says so,
            // because the unit shown is the suite's default.
            Host.Children.Add(Hn.Group(this, "Its Shape", "in " + MadeUnits.WordOf(k) + (MadeUnits.HasProjectUnit() ? "" : ", the suite's default (the project has no unit yet)"), null, jx));

            _computed = new StackPanel();
            Host.Children.Add(Hn.Group(this, "Computed", "never typed", null, _computed));
            // FillComputed needs _computed set and _geom built, so it runs only after both earlier
            // steps.
            FillComputed(spec);

            if (_ctx.ProjectTier)
            {
                var proj = Hn.Table(this);
                Hn.Row(this, proj, "Code", string.IsNullOrWhiteSpace(_ctx.ScheduleCode) ? "none yet — the schedule gives it" : _ctx.ScheduleCode + "  ·  from the schedule");
                Hn.Row(this, proj, "Placed", _ctx.Placed > 0 ? ItemsLaw.Num(_ctx.Placed) + " no. on this project" : "not drawn yet");
                Hn.Row(this, proj, "On the List", (string.IsNullOrEmpty(_ctx.ListState) ? "Shown" : _ctx.ListState) + "  ·  taken off and put back in Project Items");
                Host.Children.Add(Hn.Group(this, "On This Project", "read here", null, proj, true));
                // NAME FIRST, VALUE AFTER, like every own-property group
                var own = OwnReadGroup();
                if (own != null) Host.Children.Add(own);
            }

            var nums = Hn.Table(this);
            Hn.Row(this, nums, "Height  ·  " + MadeUnits.WordOf(k), Len(_edit.Height, k));
            Hn.Row(this, nums, "Seat Height  ·  " + MadeUnits.WordOf(k), Len(_edit.SeatHeight, k));
            if (!string.IsNullOrWhiteSpace(_edit.Capacity)) Hn.Row(this, nums, "Capacity", _edit.Capacity.Trim());
            Host.Children.Add(Hn.Group(this, "How Big It Is", null, null, nums));

            var fin = Hn.Table(this);
            Hn.Row(this, fin, "Finish", string.IsNullOrWhiteSpace(_edit.Finish) ? "—"
                : _edit.Finish.Trim() + "  ·  one of the piece's finishes; another finish is another size");
            Hn.Row(this, fin, "Materials", Or(_edit.Materials));
            Hn.Row(this, fin, "Fixing", Or(_edit.Fixing));
            Host.Children.Add(Hn.Group(this, "What It Is Made Of", null, null, fin));

            var prod = Hn.Table(this);
            Hn.Row(this, prod, "Order Code", Or(_edit.Code));
            Hn.Row(this, prod, "Data Sheet", Or(_edit.DatasheetUrl));
            Hn.Row(this, prod, "CAD Block", Or(_edit.CadUrl));
            if (!string.IsNullOrWhiteSpace(_itemPage)) Hn.Row(this, prod, "Product Page", _itemPage.Trim() + "  ·  the piece's, on its card");
            Host.Children.Add(Hn.Group(this, "What the Maker Publishes", null, null, prod));

            // THE PARTS, in their own group: the size's parts read, and Edit
            // in the Assembler… below makes them. Read only.
            var pg = PartsReadGroup(k);
            if (pg != null) Host.Children.Add(pg);
            Say(_ctx.ProjectTier
                ? "This project's copy, read here. The library changes it; Update From the Library brings it to this project."
                : "The library's size, read here. Edit in the Assembler… changes it, beside its other sizes and finishes.");
        }

        // THE PARTS OF ITS SIZE: the construction and its parts drawn to the
        // size, the cutting list, the notes, and the drawn views that are not
        // the size as it has grown. Read only; the library changes it through
        // its own Assembler
        UIElement PartsReadGroup(string unit)
        {
            try
            {
                var cons = Construction.Parse(_edit.Construction);
                var spec = FurnitureShapes.ReadSpec(_edit);
                // Thickness and seat height are turned into millimetres before the layout, because
                // the part layout works in millimetres.
                double t = FurnitureSizes.Mm(_edit.Thickness), s = FurnitureSizes.Mm(_edit.SeatHeight);
                var pl = PartRoles.Layout(cons, spec, t, s);
                // the supports' own geometry, read from the library for a
                // library size and from the project's copy for a project size
                if (pl != null && pl.Geom != null && !pl.Geom.Empty)
                    PartSets.AddChildren(pl.Geom, _edit.Construction, id => { var rows = _ctx.ProjectTier ? Db.GetBlockSizes(id) : Db.LibraryBlockSizes(id); return rows ?? new List<BlockSize>(); });
                var body = new StackPanel { Margin = new Thickness(6) };
                body.Children.Add(new TextBlock { Text = cons.Brief(), FontSize = 11.5,
                    Foreground = Hn.Br(this, "HnInk"), TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(2, 0, 2, 6) });
                body.Children.Add(PartViewsPanel.Build(pl, PartLevel.Fine, 548, 190, null));
                // the layout's lines, then its cutting list, then PartLines' notes
                var lines = new List<string>();
                // With no layout there are no lines, cutting list or notes, but the brief and the
                // views panel are still added.
                if (pl != null)
                {
                    lines.AddRange(pl.Lines);
                    lines.AddRange(pl.CuttingList.Select(x => "Cutting List · " + x));
                    lines.AddRange(PartLines.Notes(pl));
                }
                foreach (var l in lines)
                    body.Children.Add(new TextBlock { Text = l, FontSize = 11,
                        Foreground = Hn.Br(this, "HnInk2"), TextWrapping = TextWrapping.Wrap,
                        Margin = new Thickness(2, 1, 2, 1) });
                if (cons.Views.Count > 0)
                    body.Children.Add(new TextBlock { Text = "Drawn by you: "
                        + string.Join(", ", cons.Views.Select(v => v.View).ToArray())
                        + (cons.Views.Any(v => DrawnParts.NotAsItsSize(v, spec, t, s))
                            ? " · drawn for the size as it was" : ""),
                        FontSize = 11, Foreground = Hn.Br(this, "HnInk3"),
                        Margin = new Thickness(2, 4, 2, 0) });
                return Hn.Group(this, "Its Parts",
                    (cons.IsEmpty && cons.Kids.Count == 0) ? "no parts yet" : "read here · made in the library's Assembler",
                    null, body);
            }
            catch (Exception ex) { Fault.Note("SizeCardWindow.PartsReadGroup", ex); return null; }
        }

        static string Or(string v) { return string.IsNullOrWhiteSpace(v) ? "—" : v.Trim(); }

        /// <summary>A millimetre reading shown in the project's own unit; a
        /// reading that is not a number is shown as it stands.</summary>
        static string Len(string mmText, string unit)
        {
            if (string.IsNullOrWhiteSpace(mmText)) return "—";
            double v;
            // Zero, negative and unparsable readings are shown as typed rather than converted, so
            // "0" shows as "0" and not as a length.
            if (double.TryParse(mmText.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v) && v > 0)
                return FurnitureShapes.Show(v, unit);
            return mmText.Trim();
        }

        // THE UNIT THE CARD SHOWS IN, as MadeUnits answers it for the rest
        // of the suite.
        internal static string ResolveUnit()
        {
            return MadeUnits.Unit();
        }

        /// <summary>What goes in each dimension box, in plain words.</summary>
        internal static string Guide(string key)
        {
            switch (key)
            {
                case "L": return "Length: along the seat edge, end to end.";
                case "W": return "Depth: front to back, the seat edge at the front.";
                case "A": return "The first dimension, across the whole piece.";
                case "B": return "The second dimension.";
                case "D": return "Diameter: the outside of a round piece.";
                case "R": return "For a curved piece, the radius of the seat edge; for a rounded one, the corner radius.";
                // For example, typing 4276L gives a seat length of 4276, and the angle is worked
                // out from it.
                case "G": return "The angle the curve turns through. Or type the seat length with L after it (4276L) and the angle is worked out.";
                case "T": return "Width or depth of the seat or wall.";
                case "I": return "Inner Ø: the opening round the trunk. Keep the root flare clear.";
                case "O": return "Outer Ø: the seat edge people face out from.";
                case "N": return "Number of segments or sides.";
                case "F": return "Across flats: from one flat side to the opposite one.";
                case "P": return "The corners as x,y pairs from any corner, in the project's unit; a third number is a curved edge's bulge.";
                case "S": return "Which edges are seats, by number (edge 1 runs from point 1 to point 2).";
                default: return "";
            }
        }

        ShapeSpec Spec() { return FurnitureShapes.ReadSpec(_edit); }

        /// <summary>
        /// THE WORKED-OUT TABLE. Every number here is computed from the
        /// shape, stamped with how it was got and where it came from, and
        /// amber where it rests on an assumption.
        /// </summary>
        void FillComputed(ShapeSpec spec)
        {
            if (_computed == null) return;
            _computed.Children.Clear();
            // With no geometry the table holds one hint, so the group is never left empty.
            if (_geom == null || _geom.Empty) { _computed.Children.Add(Hn.Hint(this, "Nothing to work out until the size has a shape.")); return; }
            var t = Hn.Table(this);
            foreach (var c in FurnitureShapes.ComputedOf(spec, _geom))
            {
                var cell = new StackPanel { Margin = new Thickness(4, 2, 4, 2) };
                cell.Children.Add(Hn.Value(this, c.Value));
                var src = Hn.Hint(this, c.How + "  ·  " + c.Source);
                src.Margin = new Thickness(0, 1, 0, 1);
                // Amber marks a value that rests on an assumption, so it is the colour of the
                // source line that changes and not the number.
                if (c.Yours) src.Foreground = B("HnAmber");
                cell.Children.Add(src);
                Hn.RowCell(this, t, c.Name, cell);
            }
            _computed.Children.Add(t);
        }

        void Save_Click(object sender, RoutedEventArgs e)
        {
            // There is no form to save: the library's size is changed in the
            // Assembler. On the project tier the card simply closes.
            if (_ctx.ProjectTier) { Close(); return; }
            // The flag lets the caller open the Assembler after the dialog ends; the dialog result
            // itself is false.
            WantsAssembler = true;
            Hn.EndDialog(this, false);
        }
        void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // On the project tier Close means leave and change nothing
            if (!_ctx.ProjectTier) { Hn.EndDialog(this, false); return; }
            // The project tier closes quietly, with no dialog result for the caller to act on.
            Hn.CloseQuietly(this);
        }
    }
}
