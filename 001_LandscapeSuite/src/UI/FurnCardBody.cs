/*
 * Builds the two columns of a product card in WPF. The right column stacks grouped rows: What It
 * Is, Its Sizes, This Size, Finishes and what the maker publishes. The left column holds view
 * tabs, a picture surface, a guide line, photo actions and shelf chips. The owner fills the public
 * fields and hooks, then calls BuildRight and BuildLeft. Value edits write into Props or the
 * selected BlockSize and call Touched, while layout changes (picking a size, switching view or
 * table, reordering finishes) call Rebuild. BuildRight fills the guide table that SayGuide reads
 * and sets the frame's OnLight hook, and BuildLeft keeps the picture and guide elements that
 * DrawPic and SayGuide write into.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Types;
using LandscapeSuite.Data;

namespace LandscapeSuite.UI
{
    /// <summary>
    /// The product card's own body: what it is in the maker's words, its
    /// sizes (pictured, double-click opens the Size Card), THIS size's own
    /// numbers (each undimensioned number its own honest empty box), its
    /// finishes per part, and what the maker publishes. The picture belongs to
    /// the size, so it lives beside the sizes and follows the row you point at,
    /// with a plain guide under it.
    /// </summary>
    internal sealed class FurnCardBody
    {
        /// <summary>
        /// The owner element supplies palette brushes, is passed to every Hn helper, and its
        /// Dispatcher defers focus for the add-finish box.
        /// </summary>
        private readonly FrameworkElement _o;
        /// <summary>
        /// The frame builds the grids, rows and groups, holds the fold state and the lit row key,
        /// and is handed the OnLight hook in BuildRight.
        /// </summary>
        private readonly CardFrame _f;

        /// <summary>
        /// Only stores the two references; nothing is drawn until BuildRight or BuildLeft runs.
        /// </summary>
        public FurnCardBody(FrameworkElement owner, CardFrame frame)
        {
            _o = owner;
            _f = frame;
        }

        // --- what the owner hands in and reads back -------------------------
        public Dictionary<string, string> Props = new Dictionary<string, string>();
        /// <summary>
        /// The description is read and written through these delegates, not through Props; a null
        /// Desc shows an empty box, and a null SetDesc still lets the edit call Changed.
        /// </summary>
        public Func<string> Desc;
        public Action<string> SetDesc;
        /// <summary>
        /// Sel falls back to the first entry here, so the order of this list decides which size
        /// shows when SizeSel matches none.
        /// </summary>
        public List<BlockSize> Sizes = new List<BlockSize>();
        public List<string> Photos = new List<string>();
        public List<string> MakerFinishes = new List<string>();
        /// <summary>
        /// Passed to FurnCardLaw.NumbersOf and SpecOf with every size, and used through
        /// AssemblerLaw.TypeOf as the type when there is no size at all.
        /// </summary>
        public string Shelf = "";
        public bool Project;                       // the card is the Project Card
        public Action Touched;                     // a value moved: save + refresh
        public Action Rebuild;                     // the body reflows
        public Action Paste, Browse, ImageSearch;
        public Action AddSize;
        public Action<BlockSize> OpenSize;
        public Action<string, bool> Say;           // the status line, with evidence

        // a brush from the page's own palette
        private Brush B(string key)
        {
            return Hn.Br(_o, key);
        }

        // Guide(g) — a plain, honest line about the control a row names,
        // shown under the picture when that row is pointed at.
        private readonly Dictionary<string, string[]> _guideOf =
            new Dictionary<string, string[]>(StringComparer.Ordinal);

        /// <summary>
        /// Registers or overwrites the guide for one row key as a two-item array: label first, then
        /// the line. SayGuide reads these as g[0] and g[1]. Keys compare ordinally, so "len" and
        /// "Len" are different rows.
        /// </summary>
        private void Guide(string key, string label, string line)
        {
            _guideOf[key] = new[] { label, line };
        }

        // --- the controller's bridge -----------------------------------------
        // The controller writes this before each layout; the body calls back
        // through the touch/owner hooks above.
        public string View;                        // "Plan" or "Photo": the layered view
        /// <summary>
        /// Matched against BlockSize.Id in Sel; a stale or null value leaves the readers on the
        /// first size rather than failing.
        /// </summary>
        public string SizeSel;                     // which size the readers are on
        /// <summary>
        /// Flipped by the Pictures/Table segmented control in ItsSizes; true draws the table
        /// branch.
        /// </summary>
        public bool AsTable;                       // Its Sizes as a table, not pictures
        /// <summary>
        /// Key is a product id, value is its label; ShelfRow shows only the first six pairs and
        /// compares each key with MeId.
        /// </summary>
        public List<KeyValuePair<string, string>> Mates = new List<KeyValuePair<string, string>>();
        public Action<string> OpenMate;            // open that product's card
        public string MeId;                        // this card's own product

        /// <summary>
        /// Holds one part key at a time, so opening "+" on one part closes any box open on another.
        /// Escape and Enter both clear it.
        /// </summary>
        private string _adding;                    // the part whose "+" box is open

        /// <summary>
        /// A null View counts as "Plan"; DrawPic treats every value other than "Photo" as the plan.
        /// </summary>
        public string ViewNow
        {
            get { return View ?? "Plan"; }
        }

        /// <summary>
        /// Null Props, a missing key and a null value all give "", and a present value comes back
        /// trimmed, so "  Oak " reads as "Oak". Writes elsewhere go straight into Props without
        /// trimming.
        /// </summary>
        private string Prop(string k)
        {
            string v;
            return Props != null && Props.TryGetValue(k, out v) ? (v ?? "").Trim() : "";
        }

        /// <summary>
        /// Used after a value is edited; picking a size or switching a view calls only Again, so
        /// those don't count as edits.
        /// </summary>
        private void Changed()
        {
            if (Touched != null) Touched();
        }

        private void Again()
        {
            if (Rebuild != null) Rebuild();
        }

        /// <summary>
        /// Read from MadeUnits on each use, so a unit change shows on the next build without any
        /// state here.
        /// </summary>
        private string Unit { get { return MadeUnits.Unit(); } }

        // The size the readers are on: the chosen one, else the first.
        public BlockSize Sel()
        {
            // With no sizes every size-dependent section takes its empty path (ThisSize's
            // placeholder, DrawPic's blank surface, BuildLeft's "No size yet").
            if (Sizes == null || Sizes.Count == 0) return null;
            // Sizes with a null Id never match. SizeSel "b" over sizes a, b picks b; SizeSel "x"
            // or null picks a.
            return Sizes.FirstOrDefault(s => s.Id != null && s.Id == SizeSel) ?? Sizes[0];
        }

        // Its type: READ FROM the size's own numbers; only with no size at all
        // does it fall back to the shelf's type, else "bench".
        public string TypeNow
        {
            // With a size, the type comes from NumbersOf's out parameter and the numbers are
            // thrown away. So the type follows the size, not the Type box in What It Is.
            get
            {
                var z = Sel();
                if (z != null)
                {
                    string type;
                    FurnCardLaw.NumbersOf(z, Shelf, out type);
                    return type;
                }
                // Reached only with no size: the shelf's type when it is non-empty, otherwise
                // "bench".
                return AssemblerLaw.TypeOf(Shelf).Length > 0 ? AssemblerLaw.TypeOf(Shelf) : "bench";
            }
        }

        // --- the right column: north to south -------------------------------
        public void BuildRight(Panel right)
        {
            // Cleared so that rows from an earlier build, such as "outer" for a grate, leave no
            // guide behind once a different size is on.
            _guideOf.Clear();
            // the picture names the part the point is on; this card's own guide
            // lines carry the words.
            _f.OnLight = k => { DrawPic(k); SayGuide(k); };

            // The call order is the north-to-south order of the groups, and each call also
            // registers its rows' guides before any hover can read them.
            WhatItIs(right);
            ItsSizes(right);
            ThisSize(right);
            Finishes(right);
            Publishes(right);
        }

        // A flat, ruled value on the page, carried by the page's own grid.
        private TextBox Flat(string text, Action<string> typed, double width = 330)
        {
            // The wrapper lambda gives Hn.Box a callback even when typed is null; read-only is set
            // separately from typed being null.
            var t = Hn.Box(_o, text ?? "", s => { if (typed != null) typed(s); });
            t.Width = width;
            t.Height = 20;
            t.HorizontalAlignment = HorizontalAlignment.Left;
            t.BorderThickness = new Thickness(0);
            t.Background = Brushes.Transparent;      // sits on the page's own surface
            t.Padding = new Thickness(0);
            t.FontSize = 12;
            t.Foreground = B("HnInk");
            t.IsReadOnly = typed == null;
            // The box is a fixed 330 wide, so the tooltip carries the full text when it is cut
            // off.
            t.ToolTip = text;
            return t;
        }

        // What It Is: maker, type, materials, description.
        private void WhatItIs(Panel right)
        {
            // Each edit writes its Props key and calls Changed. The guide lines are composed now,
            // from the values as they were at this build.
            var grid = _f.NewGrid();
            _f.Row(grid, "maker", "Maker", null, null,
                Flat(Prop("brand"), t => { Props["brand"] = t; Changed(); }));
            // With no brand the guide asks "Who makes it"; otherwise the brand itself heads the
            // line.
            Guide("maker", "Maker", (Prop("brand").Length == 0 ? "Who makes it" : Prop("brand")) +
                ": said once (Manufacturer / Model was the same fact again).");
            _f.Row(grid, "type", "Type", null, null,
                Flat(Prop("product_type"), t => { Props["product_type"] = t; Changed(); }));
            // Chosen by TypeNow, so a seated size gives the seats wording whatever is typed in the
            // Type row.
            Guide("type", "Type", FurnCardLaw.Seats(TypeNow)
                ? "A piece people sit on: its sizes count seats."
                : "No seats, so no Seats row and no \"no seat\" under its sizes.");
            _f.Row(grid, "mats", "Materials", null, null,
                Flat(Prop("material"), t => { Props["material"] = t; Changed(); }));
            Guide("mats", "Materials", Prop("material").Length == 0
                ? "What it is made of."
                : Prop("material") + ".");
            // Reads through Desc and writes through SetDesc rather than Props, unlike the three
            // rows above.
            _f.Row(grid, "desc", "Description", null, null,
                Flat(Desc != null ? Desc() : "", t => { if (SetDesc != null) SetDesc(t); Changed(); }));
            Guide("desc", "Description", "Plain weight, one line; a click opens the whole text.");

            right.Children.Add(_f.Group("What It Is", "", grid, false));
        }

        // Its Sizes: pictured by default, a table one click away.
        private void ItsSizes(Panel right)
        {
            var host = new StackPanel { Background = B("HnSunken") };

            // The picture cards and the table both pick with a single click and open with a
            // double-click, but they build different rows and register guides differently.
            if (!AsTable)
            {
                // The size cards: drawn from each size's OWN numbers, next to
                // the name, so two sizes of one piece are told apart at a
                // glance. A single click picks the size; a double-click opens
                // its Size Card.
                var pad = new WrapPanel { Margin = new Thickness(6, 6, 6, 6) };
                // Taken once before the loop; each card compares against it by reference to draw
                // the 2-pixel selected edge.
                var chosen = Sel();
                foreach (var z in Sizes)
                {
                    var me = z;
                    string type;
                    // Each card draws from its own size's numbers and type, so two sizes of one
                    // piece can show different shapes.
                    AsmNumbers nums = FurnCardLaw.NumbersOf(z, Shelf, out type);
                    bool on = me == chosen;
                    var cell = new Border
                    {
                        Width = 118, Height = 100, Margin = new Thickness(0, 0, 6, 0),
                        Background = B("HnPanel"), CornerRadius = new CornerRadius(2),
                        BorderBrush = on ? B("HnSelEdge") : B("HnEdge"),
                        BorderThickness = new Thickness(on ? 2 : 1),
                        Cursor = System.Windows.Input.Cursors.Hand
                    };
                    var stack = new StackPanel();
                    // The plan is drawn at 220×124 with no lit key, then the Viewbox scales it
                    // uniformly into the 62-high strip.
                    var pic = new Border
                    {
                        Height = 62, Background = B("HnShot"),
                        ClipToBounds = true,
                        Child = new Viewbox { Stretch = Stretch.Uniform,
                            Child = FurnCardPic.Draw("Plan", type, nums, "", Unit, null,
                                220, 124) }
                    };
                    stack.Children.Add(pic);
                    stack.Children.Add(new TextBlock
                    {
                        Text = FurnCardLaw.SizeName(me), FontSize = 11, FontWeight = FontWeights.SemiBold,
                        Foreground = B("HnSelInk"),
                        Margin = new Thickness(4, 2, 4, 0),
                        TextTrimming = TextTrimming.CharacterEllipsis
                    });
                    // The second line adds the order code when there is one; with no code, seated
                    // types add the seat word; otherwise nothing. A code "B-180" gives "<size
                    // line> · B-180".
                    string code = (me.Code ?? "").Trim();
                    stack.Children.Add(new TextBlock
                    {
                        Text = FurnCardLaw.SizeLine(type, nums, Unit)
                            + (code.Length > 0 ? " · " + code
                                : FurnCardLaw.Seats(type)
                                    ? " · " + FurnCardLaw.SeatsWord(FurnCardLaw.SeatsOf(type, nums)) : ""),
                        FontFamily = Hn.CodeFont, FontSize = 9.5, Foreground = B("HnInk3"),
                        Margin = new Thickness(4, 0, 4, 0),
                        TextTrimming = TextTrimming.CharacterEllipsis
                    });
                    cell.Child = stack;
                    cell.ToolTip = "Double-click opens its Size Card.";
                    // Single click picks the size (so THIS size follows it);
                    // double-click opens THIS size's Size Card.
                    cell.MouseLeftButtonDown += (s, e) =>
                    {
                        if (e.ClickCount == 2) { e.Handled = true; if (OpenSize != null) OpenSize(me); return; }
                        SizeSel = me.Id;
                        Again();
                    };
                    System.Windows.Automation.AutomationProperties.SetName(cell, FurnCardLaw.SizeName(me));
                    pad.Children.Add(cell);
                }

                // the "add a size" cell: a dashed cell that opens the Assembler.
                if (AddSize != null)
                {
                    var plus = new Grid
                    {
                        Width = 118, Height = 100, Cursor = System.Windows.Input.Cursors.Hand,
                        ToolTip = "Opens the Assembler with a copy of the size you are on."
                    };
                    plus.Children.Add(new System.Windows.Shapes.Rectangle
                    {
                        Stroke = B("HnEdge2"),
                        StrokeDashArray = new DoubleCollection { 3, 2 },
                        RadiusX = 2, RadiusY = 2
                    });
                    plus.Children.Add(new TextBlock
                    {
                        Text = "＋ Add a Size", FontSize = 11, Foreground = B("HnInk2"),
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center
                    });
                    // Handled on mouse up so the click does not also reach the surrounding panel.
                    plus.MouseLeftButtonUp += (s, e) => { e.Handled = true; AddSize(); };
                    System.Windows.Automation.AutomationProperties.SetName(plus, "＋ Add a Size");
                    pad.Children.Add(plus);
                }

                host.Children.Add(pad);
            }
            else
            {
                // One row per size: double-click a line opens that size; a
                // single click picks it.
                var grid = _f.NewGrid();
                foreach (var z in Sizes)
                {
                    var me = z;
                    string type;
                    AsmNumbers nums = FurnCardLaw.NumbersOf(z, Shelf, out type);
                    var text = new TextBlock
                    {
                        Text = FurnCardLaw.SizeLine(type, nums, Unit) + " · "
                            + ((me.Code ?? "").Trim().Length > 0 ? me.Code.Trim() : "no code")
                            + (FurnCardLaw.Seats(type)
                                ? " · " + FurnCardLaw.SeatsWord(FurnCardLaw.SeatsOf(type, nums)) : ""),
                        FontSize = 11.5, Foreground = B("HnInk"),
                        VerticalAlignment = VerticalAlignment.Center
                    };
                    var row = _f.Row(grid, "z:" + me.Id, FurnCardLaw.SizeName(me), null, null, text);
                    row.Val.MouseLeftButtonDown += (s, e) =>
                    {
                        // If OpenSize is null, a double-click falls through and just selects the
                        // size.
                        if (e.ClickCount == 2 && OpenSize != null) { e.Handled = true; OpenSize(me); return; }
                        SizeSel = me.Id;
                        Again();
                    };
                }
                host.Children.Add(grid);
            }

            // One guide covers the whole group under the key "sz".
            Guide("sz", "Its Sizes", "Each size drawn from its own numbers, never \"no shape yet\". " +
                "Double-click opens its Size Card.");
            // Index 0 is Pictures and 1 is Table; the choice sets AsTable and rebuilds.
            var seg = _f.Joined(new[] { "Pictures", "Table" }, AsTable ? 1 : 0,
                i => { AsTable = i == 1; Again(); });
            // The header count is Sizes.Count, and the fold callback does nothing. The following
            // line takes the group just added, as the last child, to give it a 7-pixel bottom
            // margin.
            right.Children.Add(Hn.Group(_o, "Its Sizes", Sizes.Count.ToString(), null, host,
                false, _f.IsFolded("Its Sizes", false), f => { }, seg));
            ((Border)right.Children[right.Children.Count - 1]).Margin = new Thickness(0, 0, 0, 7);
        }

        // One measure cell: a plain grid input in the unit the page knows.
        // Empties: blank.
        private TextBox LenBox(double mm, Action<double> set)
        {
            // Values are kept in millimetres and shown in the page's unit; zero or less shows
            // blank. A blank entry stores 0 and calls Changed. Text that ParseLength rejects
            // leaves the value as it was and calls nothing.
            var b = _f.Num(mm > 0 ? MadeUnits.BoxIn(mm, Unit) : "", s =>
            {
                if (string.IsNullOrWhiteSpace(s)) { set(0); Changed(); return; }
                double v; string err;
                if (FurnitureShapes.ParseLength(s, Unit, out v, out err))
                { set(v); Changed(); }
            });
            b.Width = 54;
            return b;
        }

        /// <summary>
        /// Null entries are skipped, so a caller can pass a conditional null, as the Opening row
        /// does, to leave a piece out.
        /// </summary>
        private StackPanel Line(params UIElement[] els)
        {
            var p = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            foreach (var e in els) if (e != null) p.Children.Add(e);
            return p;
        }

        // Patch one dimension into THIS size's own shape spec.
        private void SetVal(BlockSize z, string key, double mm)
        {
            // With no spec for the size nothing is written. The key is stored with an "a." prefix,
            // so "OP" becomes "a.OP". A WriteSpec failure is noted, not thrown. Changed is left to
            // LenBox, which calls it after set.
            var spec = FurnCardLaw.SpecOf(z, Shelf);
            if (spec == null) return;
            spec.Vals["a." + key] = mm;
            try { FurnitureShapes.WriteSpec(z, spec); }
            catch (Exception ex) { Fault.Note("FurnCardBody — a size's number was not kept", ex); }
        }

        // This Size: its numbers, every dimension its own honest empty box.
        private void ThisSize(Panel right)
        {
            var z = Sel();
            // No size means a placeholder group and no This Size guides registered, so those row
            // keys fall back to the prompt.
            if (z == null)
            {
                right.Children.Add(_f.Group("This Size", "none yet",
                    Hn.Hint(_o, "No size yet: ＋ Add a Size opens the Assembler."), false));
                return;
            }

            string type;
            AsmNumbers n = FurnCardLaw.NumbersOf(z, Shelf, out type);
            var grid = _f.NewGrid();
            // U is the unit word shown beside boxes; Unit is what LenBox and BoxIn convert with.
            string U = MadeUnits.Word();

            // Three layouts: grates edit outer diameter and opening, seated types edit length,
            // depth and seat height, and all other types only show their size line.
            if (type == "grate")
            {
                // A grate is a ring on end: ONE size line, its OUTER diameter.
                // The opening is the hole's own box.
                _f.Row(grid, "outer", "Outer Size", null, null, Line(
                    LenBox(n["OD"], v => z.Diameter = v > 0 ? v.ToString("0.###",
                        System.Globalization.CultureInfo.InvariantCulture) : ""),
                    _f.Unit(U + " Ø")));
                Guide("outer", "Outer Size", "Ø" + MadeUnits.BoxIn(n["OD"], Unit) +
                    ": the size’s own number (it was asked of the piece, and showed —).");
                // the opening: an empty box to type the value in.
                bool opEdi = n["OP"] > 0 && SpecHas(z, "OP");
                _f.Row(grid, "open", "Opening", null, null, Line(
                    LenBox(opEdi ? n["OP"] : 0, v => SetVal(z, "OP", v)),
                    _f.Unit(U + " Ø"),
                    opEdi ? null : _f.Unit("not given by the maker")));
                Guide("open", "Opening", "The trunk opening: an empty box to type, not a " +
                    "row of —.");
            }
            else if (FurnCardLaw.Seats(type))
            {
                // The selected size's length and depth.
                _f.Row(grid, "len", "Length × Depth",
                    null, null, Line(LenBox(n["L"], v => z.L = Mm(v)),
                        _f.Unit("×"), LenBox(n["D"] > 0 ? n["D"] : n["W"], v => z.W = Mm(v)),
                        _f.Unit(U)));
                Guide("len", "Length × Depth", MadeUnits.BoxIn(n["L"], Unit) +
                    " long, " + MadeUnits.BoxIn(n["D"] > 0 ? n["D"] : n["W"], Unit) +
                    " deep: the plan is drawn from these.");
                _f.Row(grid, "sh", "Seat Height", null, null, Line(
                    LenBox(n["SH"], v => z.SeatHeight = Mm(v)), _f.Unit(U)));
                Guide("sh", "Seat Height", MadeUnits.BoxIn(n["SH"], Unit) + " to the seat top.");
                // Seats are computed by SeatsOf and shown as read-only text; the note beside them
                // comes from SeatSum over the length and the SW number.
                int seats = FurnCardLaw.SeatsOf(type, n);
                _f.Row(grid, "seat", "Seats", null, null, Line(
                    new TextBlock { Text = seats.ToString(), FontSize = 14, FontWeight = FontWeights.SemiBold,
                        Foreground = B("HnInk"), VerticalAlignment = VerticalAlignment.Center },
                    _f.Unit(FurnCardLaw.SeatSum(n["L"], n["SW"], Unit))));
                Guide("seat", "Seats", FurnCardLaw.SeatsWord(seats) +
                    ": what the schedule counts for seating, worked out, never typed.");
            }
            else
            {
                // Types that neither seat nor are grates get a read-only size line here; their
                // numbers are not edited on this card.
                _f.Row(grid, "len", "Size", null, null, Line(
                    new TextBlock { Text = FurnCardLaw.SizeLine(type, n, Unit),
                        FontSize = 12, Foreground = B("HnInk"), VerticalAlignment = VerticalAlignment.Center },
                    _f.Unit(U)));
                Guide("len", "Size", "Its size, drawn on the plan.");
            }

            // Fixing: THIS SIZE's own, an editable combo with the common fixings.
            var fix = new ComboBox { Width = 250, Height = 22, IsEditable = true,
                Text = (z.Fixing ?? "").Trim(), FontSize = 12 };
            foreach (var o in new[] { "On a steel frame, bolted", "Surface fixed, bolted",
                "Cast in", "Root fixed", "Freestanding" }) fix.Items.Add(o);
            // the text is set again once the list is filled
            fix.Text = (z.Fixing ?? "").Trim();
            // A null Fixing counts as "", so leaving focus without a real change does not call
            // Changed. The combo's text is stored as it stands, untrimmed.
            fix.LostFocus += (s, e) => { if ((z.Fixing ?? "") != fix.Text) { z.Fixing = fix.Text; Changed(); } };
            // Picking a listed item writes it at once; typing is written only when focus leaves,
            // by the handler above.
            fix.SelectionChanged += (s, e) =>
            {
                var sel = fix.SelectedItem as string;
                if (sel != null && sel != z.Fixing) { z.Fixing = sel; Changed(); }
            };
            _f.Row(grid, "fix", "Fixing", null, null, fix);
            Guide("fix", "Fixing", "How it is held: each size’s own.");

            // Shown trimmed but stored exactly as typed.
            var code = Hn.Box(_o, (z.Code ?? "").Trim(), s => { z.Code = s; Changed(); });
            code.Width = 96;
            code.Height = 22;
            code.FontFamily = Hn.CodeFont;
            code.HorizontalAlignment = HorizontalAlignment.Left;
            _f.Row(grid, "code", "Order Code", null, null, code);
            Guide("code", "Order Code", "What a schedule orders.");

            right.Children.Add(_f.Group("This Size", FurnCardLaw.SizeName(z), grid, false));
        }

        // A number written through a box: a blank asks the question again.
        static string Mm(double v)
        {
            // Invariant culture keeps the decimal point fixed whatever the machine's locale, and
            // "0.###" gives at most three decimals: 1234.56789 becomes "1234.568". Zero or less
            // gives "".
            return v > 0 ? v.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) : "";
        }

        // Does this size's own shape spec carry that value?
        bool SpecHas(BlockSize z, string key)
        {
            // Reads the spec again on each call; any exception, or a spec without the
            // "a."-prefixed key, gives false.
            try
            {
                var spec = FurnitureShapes.ReadSpec(z);
                return spec != null && spec.Vals.ContainsKey("a." + key);
            }
            catch { return false; }
        }

        // Finishes It Comes In: every part its own line, first chip first.
        private void Finishes(Panel right)
        {
            // Each part carries an ordered list of finish names, built from the "finish_parts"
            // prop, the current type and the maker's list. Index 0 is the finish a project starts
            // on.
            var parts = FurnCardLaw.ReadParts(Prop("finish_parts"), TypeNow, MakerFinishes);

            var grid = _f.NewGrid();
            foreach (var part in parts)
            {
                var line = new WrapPanel { VerticalAlignment = VerticalAlignment.Center };
                for (int i = 0; i < part.Value.Count; i++)
                {
                    var name = part.Value[i];
                    bool starting = i == 0;
                    var chip = new Border
                    {
                        Height = 20, Margin = new Thickness(0, 1, 4, 1),
                        Padding = new Thickness(3, 0, 7, 0), CornerRadius = new CornerRadius(2),
                        Background = starting ? B("HnSel") : Brushes.Transparent,
                        BorderBrush = starting ? B("HnSelEdge") : Brushes.Transparent,
                        BorderThickness = new Thickness(1),
                        ToolTip = name + (starting ? " · the one it starts on" : " · a click makes it the one it starts on"),
                        Cursor = System.Windows.Input.Cursors.Hand
                    };
                    var chipin = new StackPanel { Orientation = Orientation.Horizontal };
                    chipin.Children.Add(new Border
                    {
                        Width = 14, Height = 14, Margin = new Thickness(0, 0, 5, 0),
                        Background = Paint(FurnCardLaw.SwatchHex(name)),
                        BorderBrush = B("HnEdge2"), BorderThickness = new Thickness(1),
                        VerticalAlignment = VerticalAlignment.Center
                    });
                    chipin.Children.Add(new TextBlock
                    {
                        Text = name, FontSize = 11.5, Foreground = starting ? B("HnSelInk") : B("HnInk"),
                        VerticalAlignment = VerticalAlignment.Center
                    });
                    chip.Child = chipin;
                    // The for-loop's i is one variable shared by every lambda, so each chip takes
                    // its own copy; without it every click would see the final index.
                    int at = i;
                    // Moves the clicked finish to the front: [Oak, Teak, Ash] with Ash clicked
                    // becomes [Ash, Oak, Teak]. All parts are written back as one "finish_parts"
                    // value, then saved and redrawn.
                    chip.MouseLeftButtonUp += (s, e) =>
                    {
                        if (at == 0) return;
                        part.Value.RemoveAt(at);
                        part.Value.Insert(0, name);
                        Props["finish_parts"] = FurnCardLaw.WriteParts(parts);
                        Changed();
                        Again();
                    };
                    var rm = new ContextMenu();
                    var remove = new MenuItem { Header = "Remove" };
                    remove.Click += (s, e) =>
                    {
                        // List.Remove drops the first entry equal to this name, compared
                        // case-sensitively.
                        part.Value.Remove(name);
                        Props["finish_parts"] = FurnCardLaw.WriteParts(parts);
                        Changed();
                        Again();
                    };
                    rm.Items.Add(remove);
                    chip.ContextMenu = rm;
                    System.Windows.Automation.AutomationProperties.SetName(chip, name);
                    line.Children.Add(chip);
                }

                // the "+" type-ahead: an in-place textbox, Enter appends.
                if (_adding == part.Key)
                {
                    TextBox box = null;
                    // The box's own change callback does nothing; its text is read only when Enter
                    // is pressed.
                    box = Hn.Box(_o, "", s => { });
                    box.Width = 120;
                    box.Height = 20;
                    box.KeyDown += (s, e) =>
                    {
                        // Escape closes the box without adding. Enter adds the trimmed text unless
                        // it is empty or matches an existing finish ignoring case, so "oak" is
                        // refused beside "Oak". Either way the box closes and the body rebuilds.
                        if (e.Key == System.Windows.Input.Key.Escape) { _adding = null; Again(); return; }
                        if (e.Key != System.Windows.Input.Key.Return) return;
                        var name = (box.Text ?? "").Trim();
                        if (name.Length > 0 &&
                            !part.Value.Any(x => string.Equals(x, name, StringComparison.OrdinalIgnoreCase)))
                        {
                            part.Value.Add(name);
                            Props["finish_parts"] = FurnCardLaw.WriteParts(parts);
                            Changed();
                        }
                        _adding = null;
                        Again();
                    };
                    line.Children.Add(box);
                    // focus lands AFTER the layout renders.
                    _o.Dispatcher.BeginInvoke((Action)(() =>
                    {
                        try { box.Focus(); } catch { }
                    }), System.Windows.Threading.DispatcherPriority.Input);
                }
                else
                {
                    // the "+" button that opens the box
                    var add = new Border
                    {
                        Width = 20, Height = 20, Margin = new Thickness(0, 1, 0, 1),
                        BorderBrush = B("HnEdge2"), BorderThickness = new Thickness(1),
                        CornerRadius = new CornerRadius(2), Cursor = System.Windows.Input.Cursors.Hand,
                        ToolTip = "Add a finish this part comes in (Enter keeps it).",
                        Child = new TextBlock { Text = "+", FontSize = 11, Foreground = B("HnInk2"),
                            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
                    };
                    // Opens the box on this part only; the rebuild then draws the box in place of
                    // the "+" button.
                    add.MouseLeftButtonUp += (s, e) => { _adding = part.Key; Again(); };
                    line.Children.Add(add);
                }

                var rk = part.Key;
                // Row keys are "fin:" plus the part name, matching the guide registered just
                // below.
                _f.Row(grid, "fin:" + rk, part.Key, null, null, line);
                Guide("fin:" + rk, part.Key, "The finishes the " + part.Key.ToLowerInvariant() +
                    " comes in; the blue one is the one a project starts on. " +
                    "Each swatch is the finish’s own colour.");
            }

            // The header lists the part names in the order ReadParts returned them.
            right.Children.Add(_f.Group("Finishes It Comes In",
                "per part · " + string.Join(" · ", parts.Select(x => x.Key).ToArray()), grid, false));
        }

        /// <summary>
        /// Any colour text that ColorConverter cannot read gives a gray swatch instead of stopping
        /// the chip from drawing.
        /// </summary>
        private static SolidColorBrush Paint(string hex)
        {
            try
            {
                return new SolidColorBrush(
                    (Color)System.Windows.Media.ColorConverter.ConvertFromString(hex));
            }
            catch { return new SolidColorBrush(Colors.Gray); }
        }

        // What the Maker Publishes: product page + data sheet.
        private void Publishes(Panel right)
        {
            var grid = _f.NewGrid();
            // Both links edit their Props key and save; messages from the link cell go to the
            // status line through Say with true.
            _f.Row(grid, "pp", "Product Page", null, null,
                Hn.LinkCell(_o, Prop("page_url"), t => { Props["page_url"] = t; Changed(); },
                    s => { if (Say != null) Say(s, true); }));
            _f.Row(grid, "ds", "Data Sheet", null, null,
                Hn.LinkCell(_o, Prop("datasheet_url"), t => { Props["datasheet_url"] = t; Changed(); },
                    s => { if (Say != null) Say(s, true); }));
            right.Children.Add(_f.Group("What the Maker Publishes", "", grid, false));
        }

        // --- the left column: the layered view ------------------------------
        public UIElement BuildLeft()
        {
            var col = new StackPanel { Margin = new Thickness(0, 0, 8, 0) };

            // the view tabs: a pill control above the surface
            var pill = _f.PillTabs(FurnCardLaw.Views(false), ViewNow,
                v => { View = v; Again(); });
            col.Children.Add(pill);

            // the size in play
            var z = Sel();
            // With no size, type stays "bench" and nums stays null, and the header reads "No size
            // yet" instead of calling SizeLine.
            string type = "bench";
            AsmNumbers nums = null;
            if (z != null) nums = FurnCardLaw.NumbersOf(z, Shelf, out type);

            col.Children.Add(new TextBlock
            {
                Text = z == null ? "No size yet"
                    : FurnCardLaw.SizeName(z) + " · " +
                        FurnCardLaw.SizeLine(type, nums, Unit) + " " + MadeUnits.Word(),
                FontSize = 12.5, FontWeight = FontWeights.SemiBold,
                Foreground = B("HnLit"),
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(0, 4, 0, 0)
            });
            col.Children.Add(new TextBlock
            {
                Text = (ViewNow == "Photo" ? "Photo: the maker’s picture"
                    : "Plan: drawn from its size; the Assembler draws its own shape"),
                FontSize = 11, Foreground = B("HnInk2"),
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(0, 1, 0, 6)
            });

            // the picture surface
            _pic = new Border
            {
                Width = 324, Height = 263,
                HorizontalAlignment = HorizontalAlignment.Left,
                Background = B("HnShot")
            };
            col.Children.Add(_pic);

            // A fixed height of 50 keeps the rows below from shifting as guide lines of different
            // lengths come and go.
            _guide = new TextBlock
            {
                FontSize = 11.5, Foreground = B("HnInk"), TextWrapping = TextWrapping.Wrap,
                Height = 50,
                Margin = new Thickness(0, 6, 0, 4)
            };
            col.Children.Add(_guide);

            col.Children.Add(new Border { Height = 1, Background = B("HnRowLine") });

            // the picture actions on one quiet strip
            col.Children.Add(PhotoRow());

            col.Children.Add(new Border { Height = 1, Background = B("HnRowLine") });

            // On Its Shelf : its connections, clickable to open THEIR cards.
            col.Children.Add(ShelfRow());

            // The first drawing uses the frame's current lit key. If BuildRight has not run, the
            // guide table is empty and the line shows the prompt.
            DrawPic(_f.Lit);
            SayGuide(_f.Lit);
            return col;
        }

        /// <summary>
        /// Replaced on every BuildLeft; DrawPic and SayGuide always write into the latest pair.
        /// </summary>
        private Border _pic;
        private TextBlock _guide;

        // Draw the current view into the picture surface: the Plan is made from
        // the size's own numbers, the Photo is the first picture on disk.
        private void DrawPic(string lit)
        {
            // Returns until BuildLeft has made the surface, so an early OnLight call does nothing.
            if (_pic == null) return;
            try
            {
                if (ViewNow == "Photo")
                {
                    // Takes the first non-empty path that exists on disk, skipping missing ones,
                    // and loads it at 720 through ImageCache; the lit key plays no part in the
                    // photo view.
                    string file = Photos == null ? null
                        : Photos.FirstOrDefault(x => !string.IsNullOrEmpty(x) && File.Exists(x));
                    if (file != null)
                    {
                        ImageSource img = ImageCache.Get(file, 720);
                        _pic.Child = new System.Windows.Controls.Image
                        {
                            Source = img, Stretch = Stretch.Uniform
                        };
                    }
                    else
                        _pic.Child = new TextBlock
                        {
                            Text = "no photo yet", Foreground = B("HnInk3"),
                            HorizontalAlignment = HorizontalAlignment.Center,
                            VerticalAlignment = VerticalAlignment.Center
                        };
                    return;
                }

                var z = Sel();
                // With no size, the surface is emptied rather than drawn.
                if (z == null) { _pic.Child = null; return; }
                string type;
                AsmNumbers nums = FurnCardLaw.NumbersOf(z, Shelf, out type);
                // Unlike the size thumbnails, this drawing gets the lit key and the size itself,
                // so the pointed part can light up.
                _pic.Child = FurnCardPic.Draw("Plan", type, nums, "", Unit, lit, 324, 263, z);
            }
            catch (Exception ex) { Fault.Note("FurnCardBody — the picture", ex); }
        }

        // The guide line under the picture: what the pointed row is.
        private void SayGuide(string k)
        {
            // Returns until BuildLeft has made the line; each call replaces all its inlines.
            if (_guide == null) return;
            _guide.Inlines.Clear();
            string[] g;
            // An empty key or one with no registered guide, such as a table row's "z:" key, shows
            // the general prompt.
            if (string.IsNullOrEmpty(k) || !_guideOf.TryGetValue(k, out g))
            {
                _guide.Inlines.Add(new Bold(new Run("Point at a row")));
                _guide.Inlines.Add(new Run(": its part lights in the picture, and this line says what it is, with this card’s numbers.") { Foreground = B("HnInk2") });
                return;
            }
            _guide.Inlines.Add(new Bold(new Run(g[0])));
            _guide.Inlines.Add(new Run(" — " + g[1]) { Foreground = B("HnInk2") });
        }

        // the picture row : Paste / Browse / the search chip / the thumb
        private UIElement PhotoRow()
        {
            // Actions dock right and the info block fills the rest, because LastChildFill gives
            // the space to the last child added.
            var row = new DockPanel { Margin = new Thickness(0, 6, 0, 6), LastChildFill = true };

            var acts = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            DockPanel.SetDock(acts, Dock.Right);
            var paste = Hn.BtnSmall(_o, "Paste", () => { if (Paste != null) Paste(); });
            paste.ToolTip = "Paste the picture on the clipboard.";
            // Browse… : the dots say it opens a file list first.
            var browse = Hn.BtnSmall(_o, "Browse…", () => { if (Browse != null) Browse(); });
            browse.ToolTip = "Copy a picture from disk onto the card.";
            var search = Hn.BtnSmall(_o, "🔎", () => { if (ImageSearch != null) ImageSearch(); });
            search.ToolTip = "Image Search: search the web for it, then copy an image and Paste.";
            foreach (var b in new[] { paste, browse, search })
            {
                b.Margin = new Thickness(4, 0, 0, 0);
                // Each button is enabled only when its own hook is set, so a card without
                // ImageSearch shows a greyed search button.
                b.IsEnabled = (b == paste ? Paste : b == browse ? (Action)Browse : ImageSearch) != null;
                acts.Children.Add(b);
            }
            row.Children.Add(acts);

            var info = new DockPanel { VerticalAlignment = VerticalAlignment.Center, LastChildFill = true };
            // The thumb takes the first non-empty path even if the file is missing, where DrawPic
            // skips to the next file on disk. With Photos = [gone.jpg, ok.jpg] the thumb stays
            // blank while the Photo view shows ok.jpg.
            string face = Photos == null ? null
                : Photos.FirstOrDefault(x => !string.IsNullOrEmpty(x));
            var thumb = new Border
            {
                Width = 46, Height = 34, Margin = new Thickness(0, 0, 8, 0),
                BorderBrush = B("HnEdge"), BorderThickness = new Thickness(1),
                Background = B("HnShot"),
                Cursor = System.Windows.Input.Cursors.Hand
            };
            try
            {
                if (face != null && File.Exists(face))
                    thumb.Child = new System.Windows.Controls.Image
                    {
                        Source = ImageCache.Get(face, 120),
                        Stretch = Stretch.UniformToFill
                    };
            }
            catch (Exception ex) { Fault.Note("FurnCardBody — a photo's thumb", ex); }
            // Clicking the thumb switches the left column to the Photo view.
            thumb.MouseLeftButtonUp += (s, e) => { View = "Photo"; Again(); };
            info.Children.Add(thumb);
            // The count includes empty and missing entries: 1 gives "1 photo", 3 gives "3 photos",
            // and 0 or a null list gives the plan-as-picture note.
            int n = Photos == null ? 0 : Photos.Count;
            info.Children.Add(new TextBlock
            {
                Text = n == 1 ? "1 photo" : n > 0 ? n + " photos" : "no photo yet · its plan is its picture",
                FontSize = 11, Foreground = B("HnInk2"), VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap, MaxHeight = 32,
                TextTrimming = TextTrimming.CharacterEllipsis
            });
            row.Children.Add(info);
            return row;
        }

        // On Its Shelf : the other products its parts bind to.
        private UIElement ShelfRow()
        {
            var row = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
            row.Children.Add(new TextBlock
            {
                Text = "On Its Shelf", FontSize = 11, Foreground = B("HnInk2"),
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0)
            });
            // A null Mates list draws only the heading. The chip for this card's own product, or
            // any chip when OpenMate is null, gets no action.
            foreach (var m in (Mates ?? new List<KeyValuePair<string, string>>()).Take(6))
            {
                var mine = m.Key == MeId;
                var id = m.Key;
                row.Children.Add(_f.StripChip(m.Value, mine, false,
                    mine || OpenMate == null ? (Action)null : () => OpenMate(id)));
            }
            return row;
        }
    }
}
