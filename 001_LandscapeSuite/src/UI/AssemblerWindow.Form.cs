/*
 * Builds the Assembler form as a two-column grid that is rebuilt on each Render(false). Every row
 * has a label cell and an answer cell. A row whose chooser id matches _picker also gets a chooser
 * panel on the grid row below it. Since _picker holds a single id, at most one chooser is open at
 * a time; Change… toggles it and Done clears it. Number boxes read stored values through Shown and
 * write through Apply, which parses in the current unit and validates a copy of the shape before
 * committing it. Choosing a shelf, maker or shape updates the window's fields, marks sections
 * changed, closes the chooser, re-renders and writes to the Guide line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using LandscapeSuite.Core;
using LandscapeSuite.Data;
using Windows = System.Windows;
using Media = System.Windows.Media;

namespace LandscapeSuite.UI
{
    /// <summary>
    /// The Assembler window — a paper form you fill in. Every row is the same
    /// layout: a left cell naming the field, the answer beside it with its
    /// Change… button. The chooser opens as a panel under its own row.
    /// </summary>
    public partial class AssemblerWindow : Window
    {
        /// <summary>
        /// One row of the form: a label cell naming the field and the answer cell
        /// beside it. An open chooser sits as a panel under its row (picker).
        /// </summary>
        private void Row(Grid g, string gkey, string label, UIElement value,
            string pickerId = null, Func<UIElement> picker = null)
        {
            // The new row's index is the row count before adding, so both cells land on the row
            // just created; with 3 rows already present, r is 3.
            int r = g.RowDefinitions.Count;
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // A row counts as open only when it has a chooser id and that id is the one held in
            // _picker; a row without pickerId can never open.
            bool open = pickerId != null && _picker == pickerId;
            // The label cell has right and bottom rules and switches to the hot key colours while
            // its chooser is open, so the open row stands out.
            var lab = new Border
            {
                Background = open ? B("HnKeyHot") : B("HnKeyCell"), BorderBrush = B("HnRowLine"),
                BorderThickness = new Windows.Thickness(0, 0, 1, 1),
                Padding = new Windows.Thickness(8, 6, 8, 4),
                Child = new TextBlock { Text = label, FontSize = 11.5, TextWrapping = TextWrapping.Wrap, Foreground = open ? B("HnSelInk") : B("HnInk2") },
            };
            // The answer cell has only a bottom rule; MinHeight 30 keeps rows with short answers
            // level with rows holding text boxes.
            var cell = new Border
            {
                BorderBrush = B("HnRowLine"), BorderThickness = new Windows.Thickness(0, 0, 0, 1),
                Padding = new Windows.Thickness(8, 4, 6, 4), MinHeight = 30, Child = value,
            };
            // Both cells get the row's gkey, the same key that number boxes and the Guide and
            // Refuse calls use for this row.
            SetG(lab, gkey);
            SetG(cell, gkey);
            Grid.SetRow(lab, r);
            Grid.SetRow(cell, r);
            // Only the answer cell is moved to column 1; the label stays in the default column 0.
            Grid.SetColumn(cell, 1);
            g.Children.Add(lab);
            g.Children.Add(cell);
            // The chooser delegate runs only for the open row, so closed rows never build their
            // panels. The panel gets its own Auto row at r + 1 spanning both columns; later Row
            // calls count that row too and shift down by one.
            if (open && picker != null)
            {
                g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                var panel = picker();
                Grid.SetRow(panel, r + 1);
                Grid.SetColumnSpan(panel, 2);
                g.Children.Add(panel);
            }
        }

        /// <summary>A chooser's bounded panel: its own title, Done, the options.</summary>
        private UIElement PickerPanel(string title, bool any, UIElement content)
        {
            var st = new StackPanel();
            var head = new DockPanel { Margin = new Windows.Thickness(0, 0, 0, 6), LastChildFill = true };
            // Done clears _picker and re-renders, which rebuilds the form without this panel.
            Button done = Small("Done", () => { _picker = null; Render(false); }, primary: true);
            // Done is docked right before the title is added, so the title, as the last child,
            // fills the remaining width.
            DockPanel.SetDock(done, Dock.Right);
            head.Children.Add(done);
            var t = new TextBlock { FontSize = 11.5, VerticalAlignment = VerticalAlignment.Center };
            t.Inlines.Add(new Run(title) { FontWeight = FontWeights.SemiBold, Foreground = B("HnInk") });
            // The hint text depends only on `any`; every chooser in this form passes false, so
            // each shows "Pick one".
            t.Inlines.Add(new Run("   " + (any ? "Pick any · Esc closes" : "Pick one · Esc closes"))
                { FontStyle = FontStyles.Italic, Foreground = B("HnInk3") });
            head.Children.Add(t);
            st.Children.Add(head);
            st.Children.Add(content);
            // The panel has only a lower rule, which marks where the chooser ends before the next
            // form row.
            return new Border
            {
                Background = Hex("#262626"), BorderBrush = B("HnSelEdge"),
                BorderThickness = new Windows.Thickness(0, 0, 0, 1),
                Padding = new Windows.Thickness(10, 8, 10, 10), Child = st,
            };
        }

        /// <summary>A small button; the primary one is made compact.</summary>
        private Button Small(string text, Action act, bool primary = false)
        {
            // Primary buttons are shrunk to 20 high with no minimum width so they fit in a
            // chooser's title line; here only Done asks for primary.
            Button b = primary
                ? Hn.Primary(this, text, act)
                : Hn.BtnSmall(this, text, act);
            if (primary)
            {
                b.Height = 20;
                b.MinWidth = 0;
                b.Padding = new Windows.Thickness(10, 0, 10, 0);
                b.FontSize = 11;
            }
            return b;
        }

        /// <summary>One click answer (PeOpt), tinted; HnSel when on.</summary>
        private Button Opt(string text, bool on, Action act, bool amber = false)
        {
            // Colours are chosen in order: on wins over amber, and amber only tints the edge and
            // ink of an option that is off.
            var b = new Button
            {
                Content = text, Style = (Style)FindResource("PeOpt"),
                Margin = new Windows.Thickness(0, 2, 5, 2),
            };
            b.Background = on ? B("HnSel") : B("HnSunken");
            b.BorderBrush = on ? B("HnSelEdge") : amber ? B("HnAmber") : B("HnEdge2");
            b.Foreground = on ? B("HnSelInk") : amber ? B("HnAmber") : B("HnInk2");
            // The action runs on every click, including on an option that is already on; the
            // callers decide what a repeat pick does.
            b.Click += (_, __) => act();
            return b;
        }

        /// <summary>The Change… button of a row: opens or closes its chooser.</summary>
        private Button ChangeBtn(string id, string label = "Change…")
        {
            var b = new Button
            {
                Content = label, Style = (Style)FindResource("HnBtnSmall"),
                Margin = new Windows.Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
            };
            b.Click += (_, __) =>
            {
                // Clicking the open row's Change… closes it; clicking another row's switches the
                // single open chooser to that row. Render rebuilds the form, then Guide gets the
                // row id.
                _picker = _picker == id ? null : id;
                Render(false);
                Guide(id);
            };
            return b;
        }

        /// <summary>An answer: its small picture, if any, and its name, in a framed chip.</summary>
        private UIElement Answer(UIElement pic, string text)
        {
            var line = new StackPanel { Orientation = Orientation.Horizontal };
            // A picture is framed at 26×16, the size ShapeRow draws its Mini at; with no picture
            // the chip holds the text alone.
            if (pic != null) line.Children.Add(new Border { Width = 26, Height = 16, Margin = new Windows.Thickness(0, 0, 6, 0), Child = pic });
            line.Children.Add(new TextBlock
            {
                Text = text, FontSize = 11, Foreground = B("HnSelInk"),
                VerticalAlignment = VerticalAlignment.Center,
            });
            return new Border
            {
                Height = 22, Padding = new Windows.Thickness(6, 0, 9, 0),
                Margin = new Windows.Thickness(0, 0, 5, 2), CornerRadius = new CornerRadius(2),
                Background = Hex("#2B3B4E"), BorderBrush = Hex("#3F5F82"), BorderThickness = new Windows.Thickness(1),
                Child = line, VerticalAlignment = VerticalAlignment.Center,
            };
        }

        /// <summary>Inline parts in a wrap panel, empty parts skipped.</summary>
        private UIElement Line(params UIElement[] parts)
        {
            var s = new WrapPanel { VerticalAlignment = VerticalAlignment.Center };
            // Null parts are skipped, so callers can pass a conditional null, as the Type row does
            // once _type is filled.
            foreach (var p in parts) if (p != null) s.Children.Add(p);
            return s;
        }

        /// <summary>A state tag (dashed frame = to be filled; Yours · Maker by key).</summary>
        private UIElement StateTag(string kind)
        {
            // Any kind that is not one of the four known keys, "fill" included, reads "Yours to
            // Fill". For example, "later" reads "Later" with grey ink and a grey solid frame.
            string word = kind == "yours" ? "Yours" : kind == "maker" ? "Maker" : kind == "comp" ? "Computed"
                : kind == "later" ? "Later" : "Yours to Fill";
            var t = new TextBlock
            {
                Text = word, FontSize = 10, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Windows.Thickness(6, 0, 6, 1),
                Foreground = kind == "yours" ? B("HnAmber") : kind == "comp" ? B("HnOk") : B("HnInk2"),
            };
            // The Grid overlays the rounded rectangle and the text in one cell, so the frame takes
            // the text's width plus its margins.
            var frame = new Grid { Height = 16, Margin = new Windows.Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            var rect = new Rectangle
            {
                RadiusX = 8, RadiusY = 8, StrokeThickness = 1,
                Stroke = kind == "yours" ? B("HnAmber") : kind == "comp" ? B("HnOk") : Hex("#777777"),
            };
            // Only "fill" gets the dashed stroke (3 on, 2 off); every other kind keeps a solid
            // frame.
            if (kind == "fill") rect.StrokeDashArray = new DoubleCollection { 3, 2 };
            frame.Children.Add(rect);
            frame.Children.Add(t);
            return frame;
        }

        /// <summary>
        /// A filled answer is tagged "yours" when the maker is YourOwn, and "maker" otherwise.
        /// </summary>
        private string TagFor() => _maker == YourOwn ? "yours" : "maker";

        /// <summary>
        /// A text box in the PeBox style; a width of 0 or less stretches it.
        /// </summary>
        private TextBox Box(string text, double width, Action<string> changed)
        {
            var tb = new TextBox
            {
                Style = (Style)FindResource("PeBox"), Text = text ?? "",
            };
            // For example, Box(_desc, 0, …) stretches across the answer cell, while the name box
            // is fixed at 240.
            if (width > 0) tb.Width = width;
            else tb.HorizontalAlignment = HorizontalAlignment.Stretch;
            // The callback receives "" rather than null. With a null callback no handler is added,
            // which lets NumBox attach its own.
            if (changed != null) tb.TextChanged += (_, __) => changed(tb.Text ?? "");
            return tb;
        }

        /// <summary>The shape as a small drawing of its geometry.</summary>
        private UIElement Mini(ShapeSpec spec, double w, double h)
        {
            return MadeShapeView.Draw(this, FurnitureShapes.Geometry(spec), w, h, 0, 6, 1.4, false, _unit);
        }

        // ---- one size's measurement readback ---------------------------------
        /// <summary>
        /// A size's value for a field, shown in the current unit.
        /// </summary>
        private string Shown(AsmSize z, string key)
        {
            // Plain numbers are written with the invariant culture, so the decimal mark does not
            // follow the user's locale.
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            // Height and Seat Height are kept in millimetres, and 0 means not set, which shows as
            // an empty box.
            if (key == "H") return z.HeightMm > 0 ? FurnitureShapes.Show(z.HeightMm, _unit) : "";
            if (key == "SH") return z.SeatHeightMm > 0 ? FurnitureShapes.Show(z.SeatHeightMm, _unit) : "";
            if (key == "own") return z.Own ?? "";
            ShapeKind k = FurnitureShapes.Find(z.Spec.Kind);
            // A key that is not a field of the size's kind shows empty, as does a size whose kind
            // is not found.
            ShapeField f = k == null ? null : k.Fields.FirstOrDefault(x => x.Key == key);
            if (f == null) return "";
            // Non-length fields print as plain numbers with up to three decimals, so 4 shows "4"
            // and 12.5 shows "12.5"; lengths go through Show in the current unit.
            return !f.IsLength ? z.Spec.V(key).ToString("0.###", inv)
                : FurnitureShapes.Show(z.Spec.V(key), _unit);
        }

        /// <summary>
        /// Take what was written in: "" when taken (Height, Seat Height and the
        /// shelf's own labelled answer are written straight in, the rest go
        /// through the shape's own validation), else the reason.
        /// </summary>
        private string Apply(AsmSize z, string key, string raw)
        {
            // A null entry is treated as empty text, and surrounding spaces are trimmed before any
            // parsing.
            string text = (raw ?? "").Trim();
            // The shelf's own answer must be a plain number above 0. For the shelf id "cyc" it is
            // rounded, so 2.6 is stored as "3". It is stored as invariant text.
            if (key == "own")
            {
                AsmShelfStart own = Start();
                if (!FurnitureShapes.ParsePlain(text, out double p, out string notd)) return notd;
                // Written as !(p > 0) so that NaN is refused along with 0 and negative values.
                if (!(p > 0)) return own.OwnLabel + ": more than 0.";
                if (own.Id == "cyc") p = Math.Round(p);
                z.Own = p.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
                return "";
            }
            // An empty Seat Height clears it back to 0 (not set), while an empty Height is still
            // handed to ParseLength.
            if (key == "SH" && text.Length == 0) { z.SeatHeightMm = 0; return ""; }
            if (key == "H" || key == "SH")
            {
                // The check runs on the value after conversion to millimetres, so the 30000 limit
                // is the same in every unit; 31000 mm is refused.
                if (!FurnitureShapes.ParseLength(text, _unit, out double mm, out string notl)) return notl;
                string what = key == "H" ? "Height" : "Seat Height";
                if (!(mm > 0)) return what + ": a size must be more than 0.";
                if (mm > 30000) return what + " over 30 m: refused.";
                if (key == "H") z.HeightMm = mm; else z.SeatHeightMm = mm;
                return "";
            }
            ShapeKind k = FurnitureShapes.Find(z.Spec.Kind);
            ShapeField f = k == null ? null : k.Fields.FirstOrDefault(x => x.Key == key);
            // An unknown key counts as taken ("") but changes nothing.
            if (f == null) return "";
            bool read;
            string reason;
            double val;
            // Count fields parse as plain numbers. Angle fields parse with the spec's "R" value
            // passed in. Everything else parses as a length in the current unit.
            if (f.Count) read = FurnitureShapes.ParsePlain(text, out val, out reason);
            else if (f.Angle) read = FurnitureShapes.ParseAngle(text, _unit, z.Spec.V("R"), out val, out reason);
            else read = FurnitureShapes.ParseLength(text, _unit, out val, out reason);
            if (!read) return reason;
            // Counts are rounded before validation, so 3.4 is tried as 3.
            if (f.Count) val = Math.Round(val);
            // Validation runs on a copy, so a refused value leaves z.Spec as it was; only an empty
            // result from Validate commits the copy.
            ShapeSpec tried = z.Spec.Copy();
            tried.Vals[key] = val;
            string wrong = FurnitureShapes.Validate(tried);
            if (wrong.Length > 0) return wrong;
            z.Spec = tried;
            return "";
        }

        /// <summary>
        /// A size's number box. A value that is not taken is refused and put back
        /// when the box is left; a taken one is applied at once, and the first
        /// unusual note, if any, is spoken.
        /// </summary>
        private TextBox NumBox(AsmSize z, string key, string gkey, double width = 80)
        {
            // Box gets no callback here because this method attaches its own TextChanged handler
            // below.
            TextBox tb = Box(Shown(z, key), width, null);
            tb.TextAlignment = System.Windows.TextAlignment.Right;
            // good holds the last accepted text. The handler ignores any change that brings the
            // box back to it, and back uses it to tell whether the box holds a refused entry.
            string good = tb.Text;
            tb.TextChanged += (_, __) =>
            {
                string now = tb.Text ?? "";
                if (now == good) return;
                string wrong = Apply(z, key, now);
                // A refused entry stays in the box as typed and good is unchanged, so the size
                // keeps its previous value until the box is left.
                if (wrong.Length > 0) { Refuse(wrong + " “" + now.Trim() + "” is not taken, so it stays " + good + ".", gkey, false); return; }
                good = now;
                // Marks both the current section and its partner as changed: from "sizes" the
                // partner is "shape", and from any other section it is "sizes". PickShelf checks
                // these two marks.
                Changed(_sec);
                Changed(_sec == "sizes" ? "shape" : "sizes");
                // The edited size's key is dropped from _keepMine, as a shape switch also does.
                _keepMine.Remove(z.Key);
                Live();
                // Only the first unusual note is reported, through Refuse with true; with no notes
                // the row's guide is shown.
                List<string> more = FurnitureShapes.Unusual(z.Spec, z.SeatHeightMm);
                if (more.Count > 0) Refuse(more[0], gkey, true);
                else Guide(gkey);
            };
            // On leaving the box or pressing Return while it holds text other than good, the box
            // is reset to the stored value's readback and the refusal is reported.
            Action back = () =>
            {
                if ((tb.Text ?? "") == good) return;
                string now = tb.Text ?? "";
                tb.Text = Shown(z, key);
                good = tb.Text;
                Refuse("“" + now.Trim() + "” is not taken: put back to " + good + ".", gkey, false);
            };
            tb.LostFocus += (_, __) => back();
            // Marking Return handled stops the key from travelling on to other handlers after the
            // box is restored.
            tb.KeyDown += (s, e) => { if (e.Key == Key.Return) { back(); e.Handled = true; } };
            SetG(tb, gkey);
            return tb;
        }

        /// <summary>A number line: its box, its unit, its state tag.</summary>
        private UIElement NumLine(AsmSize z, string key, string gkey, string unit, string tag)
        {
            // A single wrap line holding the box, the unit caption and the state tag.
            return Line(NumBox(z, key, gkey),
                new TextBlock
                {
                    Text = unit, FontSize = 11, Foreground = B("HnInk3"),
                    VerticalAlignment = VerticalAlignment.Center, Margin = new Windows.Thickness(6, 0, 0, 0),
                },
                StateTag(tag));
        }

        /// <summary>
        /// Another size: a copy of the selected one, its first length 200 longer;
        /// the copy becomes the selected size.
        /// </summary>
        private void AddSize()
        {
            // The copy is appended and selected, so with 3 sizes _sel becomes 2. The message is
            // built after Render so it describes the new state.
            AsmSize sel = Sel();
            AsmSize added = FurnitureAssembler.CopyOf(sel, true);
            _sizes.Add(added);
            _sel = _sizes.Count - 1;
            Changed("sizes");
            Render(false);
            ShapeKind k = FurnitureShapes.Find(sel.Spec.Kind);
            // The first length field of the source size's kind names the lengthened field in the
            // message; a kind without a length field leaves that phrase out.
            ShapeField lf = k == null ? null : k.Fields.FirstOrDefault(x => x.IsLength);
            Tell("<b>Added a size:</b> a copy of " + FurnitureAssembler.Label(sel, ShelfName())
                + (lf != null ? ", its " + lf.Label + " 200 longer" : "") + " — "
                + FurnitureAssembler.Label(added, ShelfName()) + ". Change what differs.", "addsz");
        }

        /// <summary>
        /// Puts the words on the Guide line, owned by the given key.
        /// </summary>
        private void Tell(string html, string stickTo)
        {
            // Both _sticky and _shownKey take the given key, and the Guide line's previous inlines
            // are cleared before the new text goes in.
            _sticky = stickTo;
            GuideLine.Inlines.Clear();
            _shownKey = stickTo;
            AddGuide(html, null);
        }

        /// <summary>
        /// The essentials screen: shelf, name with its live check, maker, shape,
        /// photograph and description; Advanced adds type, materials, notes,
        /// product page and data sheet.
        /// </summary>
        private UIElement EssScreen()
        {
            // Rows are added top to bottom: shelf, name, maker, shape, photograph, description,
            // then the advanced rows.
            Grid g = Table();
            ShelfRow(g);
            // Each field box writes its value on every keystroke, marks "ess" changed and calls
            // Live.
            TextBox name = Box(_name, 240, t => { _name = t; Changed("ess"); Live(); });
            SetG(name, "name");
            // _nameCheck is replaced on each rebuild and painted at once, so it matches the
            // current name before any typing.
            _nameCheck = new TextBlock { FontSize = 11, Margin = new Windows.Thickness(0, 3, 0, 0), TextWrapping = TextWrapping.Wrap };
            PaintNameCheck();
            var nameStack = new StackPanel();
            // A name that is blank after trimming gets the dashed "fill" tag; otherwise TagFor
            // decides between Yours and Maker.
            nameStack.Children.Add(Line(name, StateTag(_name.Trim().Length > 0 ? TagFor() : "fill")));
            nameStack.Children.Add(_nameCheck);
            Row(g, "name", "Name", nameStack);
            MakerRow(g);
            ShapeRow(g);
            // Whether _photos has key 0 decides both the first button's wording and whether "a
            // photograph" replaces the fill tag.
            Row(g, "photo", "Piece Photograph", Line(
                Opt(_photos.ContainsKey(0) ? "Change…" : "Pick a File…", false, () => PickPhoto(0)),
                Opt("Paste", false, () => PastePhoto(0)),
                _photos.ContainsKey(0) ? new TextBlock { Text = "a photograph",
                    FontSize = 11, Foreground = B("HnOk"),
                    VerticalAlignment = VerticalAlignment.Center } : StateTag("fill")));
            Row(g, "desc", "Description", Box(_desc, 0, t => { _desc = t; Changed("ess"); Live(); }));
            // Advanced adds five rows; without it, a single hint line lists them under the grid
            // instead.
            if (Advanced)
            {
                Row(g, "type", "Type", Line(Box(_type, 240, t => { _type = t; Changed("ess"); Live(); }),
                    _type.Length > 0 ? null : StateTag("fill")));
                Row(g, "mat", "Materials", Box(_mat, 0, t => { _mat = t; Changed("ess"); Live(); }));
                Row(g, "notes", "Your Notes", Box(_notes, 0, t => { _notes = t; Changed("ess"); Live(); }));
                Row(g, "page", "Product Page", Box(_page, 0, t => { _page = t; Changed("ess"); Live(); }));
                Row(g, "sheet", "Data Sheet", Box(_sheet, 0, t => { _sheet = t; Changed("ess"); Live(); }));
            }
            var st = new StackPanel();
            st.Children.Add(g);
            if (!Advanced) st.Children.Add(AdvLine("Advanced adds: Type · Materials · Your Notes · Product Page · Data Sheet."));
            return st;
        }

        /// <summary>The name's own in-line check, repainted.</summary>
        private void PaintNameCheck()
        {
            // The text comes from NameOk. A passing name gets HnOk; a failing name gets HnInk3
            // when blank, and the fixed hex colour once something is typed.
            bool ok = NameOk(out string why);
            _nameCheck.Text = why;
            _nameCheck.Foreground = ok ? B("HnOk")
                : _name.Trim().Length == 0 ? B("HnInk3") : Hex("#CB6A5E");
        }

        /// <summary>
        /// The Shelf row: the answer plus its Change…; the chooser tiles every
        /// shelf with the drawing of its first size.
        /// </summary>
        private void ShelfRow(Grid g)
        {
            // Each shelf tile previews a fresh NewSize for the shelf's title-cased name, not the
            // window's own sizes; the current shelf's tile is highlighted.
            string nm = ShelfName();
            Row(g, "shelf", "Shelf", Line(Answer(null, "Furniture ▸ " + nm), ChangeBtn("shelf", "Change…")), pickerId: "shelf",
                picker: () =>
                {
                    var tiles = new WrapPanel();
                    foreach (var c in Shelves())
                    {
                        string nm0 = TitleWords(c.Name);
                        AsmSize z = FurnitureAssembler.NewSize(nm0);
                        var vis = new StackPanel();
                        vis.Children.Add(new Border { Width = 88, Height = 52, Child = Mini(z.Spec, 88, 52) });
                        vis.Children.Add(new TextBlock { Text = nm0, FontSize = 10.5,
                            TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, Foreground = B("HnInk2") });
                        bool me = c.Id == _shelfId;
                        var t = new Button
                        {
                            Style = (Style)FindResource("PeTile"),
                            Content = vis, Margin = new Windows.Thickness(0, 0, 6, 6),
                            Background = me ? B("HnSel") : B("HnSunken"), BorderBrush = me ? B("HnSelEdge") : B("HnEdge2"),
                        };
                        t.Click += (_, __) => PickShelf(c.Id);
                        tiles.Children.Add(t);
                    }
                    return PickerPanel("Shelf", false, tiles);
                });
        }

        /// <summary>
        /// A shelf's switch: a fresh first size, or the typed sizes kept once the
        /// shape or the sizes were changed.
        /// </summary>
        private void PickShelf(string id)
        {
            _shelfId = id;
            _shelfNames = null;
            _picker = null;
            // When the shape or sizes section has been marked changed, the typed sizes stay.
            // Otherwise they are replaced by one fresh size for the new shelf and the selection
            // goes back to 0.
            bool kept = _changed.Contains("shape") || _changed.Contains("sizes");
            if (!kept)
            {
                _sizes = new List<AsmSize> { FurnitureAssembler.NewSize(ShelfName()) };
                _sel = 0;
            }
            // Render runs before the message, so Sel and Start read the state of the new shelf.
            Changed(_sec);
            Render(false);
            var keep = Sel();
            AsmShelfStart nd = Start();
            // The message also names the shelf's own field when its OwnLabel is not empty.
            Tell("<b>Shelf: " + ShelfName() + ".</b> " + (kept
                ? "Your sizes are kept as typed."
                : "The first size took the shelf's start: " + FurnitureShapes.NameOf(keep.Spec.Kind)
                  + " " + FurnitureAssembler.Label(keep, ShelfName()) + ", " + FurnitureList.SeatSideWords(keep.Spec.Seat) + ".")
                + (nd.OwnLabel.Length > 0 ? " It asks " + nd.OwnLabel + " (Its Shape)." : ""), "shelf");
        }

        /// <summary>
        /// The Maker row: the answer plus Change…; the chooser lists the makers,
        /// with a find box once there are more than 12.
        /// </summary>
        private void MakerRow(Grid g)
        {
            // The option row is refilled on every keystroke in the find box, and only that row is
            // rebuilt, not the form, so the find box itself is not replaced.
            Row(g, "maker", "Maker", Line(Answer(null, _maker), ChangeBtn("maker", "Change…")), "maker",
                () =>
                {
                    var all = Makers();
                    var panel = new StackPanel();
                    var row = new WrapPanel();
                    Action fill = null;
                    fill = () =>
                    {
                        row.Children.Clear();
                        // YourOwn is always listed, whatever the find text; other makers must pass
                        // ItemsLaw.Finds against _makerFind.
                        foreach (string m in all.Where(x => x == YourOwn || ItemsLaw.Finds(_makerFind, x)))
                            row.Children.Add(Opt(m, m == _maker, () => PickMaker(m)));
                    };
                    // With 12 makers there is no find box; 13 or more get one.
                    if (all.Count > 12)
                    {
                        TextBox find = Box(_makerFind, 220, t => { _makerFind = t; fill(); });
                        Hn.Placeholder(this, find, "Type to Find");
                        panel.Children.Add(new Border { Margin = new Windows.Thickness(0, 0, 0, 6), Child = find });
                    }
                    fill();
                    panel.Children.Add(row);
                    return PickerPanel("Maker", false, panel);
                });
        }

        /// <summary>Picks a maker: a ticked finish that is not on its list takes its
        /// tick off; the Guide line names the choice.</summary>
        private void PickMaker(string m)
        {
            _maker = m;
            _picker = null;
            // Ticked finishes not on the new maker's list lose their tick, compared
            // case-insensitively. The loop walks a copy because UntickFinish is given _fins
            // itself. Empty entries are skipped.
            var fins = FinList();
            foreach (string f in _fins.ToList())
                if (f.Length > 0 && !fins.Any(x => string.Equals(x, f, StringComparison.OrdinalIgnoreCase)))
                    FurnitureAssembler.UntickFinish(_fins, f);
            Changed(_sec);
            Render(false);
            // The message lists the new maker's finishes, or points to ＋ Other Finish… when the
            // list is empty.
            Tell("<b>Maker: " + _maker + ".</b> " + (fins.Count > 0
                ? "Its finishes are listed in Finishes: " + string.Join(", ", fins.ToArray()) + "."
                : "Your Own has no finish list: ＋ Other Finish… types one."), "maker");
        }

        /// <summary>
        /// The Shape row: the selected size's shape, drawn small, plus Change…;
        /// the chooser tiles every kind with a drawing of the piece.
        /// </summary>
        private void ShapeRow(Grid g)
        {
            AsmSize z = Sel();
            // The answer shows only the selected size's shape, drawn at 26×16 beside its kind's
            // name.
            var row = Line(Answer(Mini(z.Spec, 26, 16), FurnitureShapes.NameOf(z.Spec.Kind)), ChangeBtn("shape", "Change…"));
            Row(g, "shape", "Shape", row, pickerId: "shape",
                picker: () =>
                {
                    var sg = new WrapPanel();
                    foreach (var c in FurnitureShapes.Kinds)
                    {
                        // Each tile previews the selected size as Switch would turn it into that
                        // kind; a click applies the same Switch to Sel().Spec.
                        ShapeSpec spec = FurnitureAssembler.Switch(z.Spec, c.Id);
                        var vis = new StackPanel();
                        vis.Children.Add(new Border { Width = 88, Height = 52, Child = Mini(spec, 88, 52) });
                        vis.Children.Add(new TextBlock { Text = c.Name, FontSize = 10.5,
                            TextAlignment = TextAlignment.Center, Foreground = B("HnInk2") });
                        bool me = c.Id == z.Spec.Kind;
                        var t = new Button
                        {
                            Style = (Style)FindResource("PeTile"),
                            Content = vis, Margin = new Windows.Thickness(0, 0, 6, 6),
                            Background = me ? B("HnSel") : B("HnSunken"), BorderBrush = me ? B("HnSelEdge") : B("HnEdge2"),
                        };
                        t.Click += (_, __) =>
                        {
                            // After the switch, the chooser closes, "sizes" and the current
                            // section are marked changed, and the size's key leaves _keepMine
                            // before the form is rebuilt.
                            Sel().Spec = FurnitureAssembler.Switch(Sel().Spec, c.Id);
                            _picker = null;
                            Changed("sizes");
                            Changed(_sec);
                            _keepMine.Remove(Sel().Key);
                            Render(false);
                            Guide("shape");
                        };
                        sg.Children.Add(t);
                    }
                    return PickerPanel("Shape", false, sg);
                });
        }

        /// <summary>
        /// The wrapped, muted hint shown under the grid when Advanced is off.
        /// </summary>
        private UIElement AdvLine(string t) => new TextBlock
        {
            Text = t, FontSize = 11, Foreground = B("HnInk3"), Margin = new Windows.Thickness(8, 0, 8, 7),
            TextWrapping = TextWrapping.Wrap,
        };
    }
}
