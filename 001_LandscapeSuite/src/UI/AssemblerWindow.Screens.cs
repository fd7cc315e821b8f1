/*
 * Builds three of the assembler window's workshop screens: a picker that steps one length of the
 * selected size into a run of new sizes, the finishes with their finish-by-size grid of order
 * codes, and the labelled photograph slots. Each control writes straight into the window's shared
 * state (_runKey and the run numbers, _sizes, _fins, _own, _photos), calls Changed with a section
 * tag, and usually calls Render(false) so the screen is rebuilt from that state. RunLabel and
 * MakeRun pass the same arguments to FurnitureAssembler.Run, so the count on the button matches
 * what a click adds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Parts;
using LandscapeSuite.Data;
using Colors = System.Windows.Media.Colors;
using Color = Autodesk.AutoCAD.Colors.Color;
using TextBox = System.Windows.Controls.TextBox;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using ComboBox = System.Windows.Controls.ComboBox;

namespace LandscapeSuite.UI
{
    // =================================================================
    //  THE WORKSHOP SCREENS - a run of sizes, the finishes, the photographs
    // =================================================================

    public partial class AssemblerWindow
    {
        private UIElement RunPicker()
        {
            // The run always starts from the selected size, and its shape decides which lengths
            // can be stepped.
            var from = Sel();
            var kind = FurnitureShapes.Find(from.Spec.Kind);
            // An unknown shape or the "irr" shape gives an empty list, so the picker shows only
            // the note below instead of any controls.
            var lens = kind == null || kind.Id == "irr"
                ? new List<ShapeField>() : kind.Fields.Where(f => f.IsLength).ToList();
            if (lens.Count == 0)
                return PickerPanel("A Run of Sizes · from " + FurnitureAssembler.Label(from, ShelfName()), false,
                    new TextBlock { Text = "An irregular shape has no number to step.", FontSize = 11.5, Foreground = B("HnInk3") });
            // If the remembered key is not one of this shape's length fields, such as the default
            // "L" on a shape without it, fall back to the first field so Run is only asked about a
            // field the shape has.
            if (!lens.Any(f => f.Key == _runKey)) _runKey = lens[0].Key;

            var wrap = new WrapPanel();
            wrap.Children.Add(new TextBlock { Text = "On", FontSize = 11.5, Foreground = B("HnInk2"),
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
            foreach (var f in lens)
            {
                var wanted = f;
                // Clicking an option stores its key and redraws, so the chosen option shows as
                // ticked.
                wrap.Children.Add(Opt(wanted.Label, wanted.Key == _runKey, () => { _runKey = wanted.Key; Render(false); Guide("run"); }));
            }

            // Builds a labelled box for From, To or Step; the setter passed in writes the matching
            // field.
            Func<string, double, Action<double>, UIElement> num = (lab, v, set) =>
            {
                var box = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(6, 0, 0, 0) };
                box.Children.Add(new TextBlock { Text = lab, FontSize = 11.5, Foreground = B("HnInk2"),
                    VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 4, 0) });
                var tb = Box(FurnitureShapes.Show(v, _unit), 64, null);
                tb.TextAlignment = TextAlignment.Right;
                // Each keystroke is parsed; the panel is not redrawn here, and only the Make
                // button's label is refreshed so its count follows the numbers.
                tb.TextChanged += (a, b) =>
                {
                    double m; string why;
                    // Only a positive length is stored: "0" fails m > 0 and is refused, using
                    // "More than 0." when ParseLength gives no reason, and the field keeps its
                    // last good value.
                    if (FurnitureShapes.ParseLength(tb.Text, _unit, out m, out why) && m > 0)
                    {
                        set(m);
                        // The null check covers text changes that happen before the Make button
                        // has been created.
                        if (_runGo != null) _runGo.Content = RunLabel();
                        Guide("run");
                    }
                    else Refuse((why ?? "More than 0.") + " “" + (tb.Text ?? "").Trim() + "” is not taken.", "run", false);
                };
                SetG(tb, "run");
                box.Children.Add(tb);
                return box;
            };
            wrap.Children.Add(num("From", _runFrom, v => _runFrom = v));
            wrap.Children.Add(num("To", _runTo, v => _runTo = v));
            wrap.Children.Add(num("Step", _runStep, v => _runStep = v));
            wrap.Children.Add(new TextBlock { Text = _unit, FontSize = 11, Foreground = B("HnInk3"),
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 8, 0) });
            // Kept in _runGo so the box handlers above can relabel it without a redraw.
            _runGo = Small(RunLabel(), MakeRun, true);
            wrap.Children.Add(_runGo);

            return PickerPanel("A Run of Sizes · from " + FurnitureAssembler.Label(from, ShelfName()), false, wrap);
        }

        /// <summary>
        /// Counts the rows Run would make now, treating a refused (null) result as 0; n = 1 gives
        /// "Make 1 Size", while 0 or 3 give "Make 0 Sizes" or "Make 3 Sizes".
        /// </summary>
        private string RunLabel()
        {
            string why;
            var rows = FurnitureAssembler.Run(Sel(), _runKey, _runFrom, _runTo, _runStep, _sizes, out why);
            int n = rows == null ? 0 : rows.Count;
            return "Make " + n + " Size" + (n == 1 ? "" : "s");
        }

        private void MakeRun()
        {
            string why;
            var rows = FurnitureAssembler.Run(Sel(), _runKey, _runFrom, _runTo, _runStep, _sizes, out why);
            // A null result means Run refused, and its reason is shown; an empty list is not a
            // refusal and is reported below.
            if (rows == null) { Refuse(why, "run", false); return; }
            // _picker is dropped before the redraw; the new rows are appended after the existing
            // sizes.
            _picker = null;
            _sizes.AddRange(rows);
            Changed("sizes");
            Render(false);
            // One row reads "Made 1 size:", more read "sizes"; an empty run reports that nothing
            // was made.
            Tell(rows.Count > 0
                ? "<b>Made " + rows.Count + " size" + (rows.Count > 1 ? "s" : "") + ":</b> "
                    + string.Join(" · ", rows.Select(m => FurnitureAssembler.Label(m, ShelfName())).ToArray())
                    + ". Each is a row here and, with each finish, a variant."
                : "Every size of that run is here already: nothing made.", "run");
        }

        // The finishes and the finish × size grid, each ticked cell with its order code.

        private void FinScreen(StackPanel group)
        {
            var t = Table();
            var fins = FinList();
            // SEVERAL finishes may be ticked
            var chips = new WrapPanel();
            // With nothing in the maker's list, a note stands in the chip row, but the Other
            // Finish button is still added.
            if (fins.Count == 0)
                chips.Children.Add(new TextBlock { Text = _maker + " lists none.", FontSize = 11, Foreground = B("HnInk3"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) });
            foreach (var fin in fins)
            {
                var f = fin;
                // Compared without case, so a ticked "oak" matches a listed "Oak".
                bool on = _fins.Any(x => string.Equals(x, f, StringComparison.OrdinalIgnoreCase));
                // A ticked chip is unticked through UntickFinish; an unticked one goes through
                // TickFinish, which also receives _sizes. The office's own finishes are labelled "
                // · yours" and drawn amber.
                var c = Opt(f + (IsOwn(f) ? " · yours" : ""), on,
                    () => { if (on) FurnitureAssembler.UntickFinish(_fins, f); else FurnitureAssembler.TickFinish(_sizes, _fins, f); Changed("fin"); Render(false); Guide("fin"); }, amber: IsOwn(f));
                SetG(c, "fin");
                chips.Children.Add(c);
            }
            chips.Children.Add(ChangeBtn("ownfin", "＋ Other Finish…"));
            Row(t, "fin", "Finishes It Comes In", chips, "ownfin", () =>
            {
                var wrap = new StackPanel { Orientation = Orientation.Horizontal };
                // The typed text lives in _ownTyped, so the field keeps it when the screen is
                // rebuilt.
                var tb = Box(_ownTyped, 200, t2 => _ownTyped = t2);
                Hn.Placeholder(this, tb, "e.g. Painted RAL 6005");
                // Return adds the finish, and is marked handled so the key goes no further.
                tb.KeyDown += (s, e) => { if (e.Key == Key.Return) { e.Handled = true; AddOwnFinish(tb.Text); } };
                SetG(tb, "ownfin");
                wrap.Children.Add(tb);
                var addOwn = Small("Add", () => AddOwnFinish(tb.Text)); addOwn.Margin = new Thickness(6, 0, 0, 0);
                wrap.Children.Add(addOwn);
                // landing on the Other Finish button lands on the field: type its name
                // and Return, no mouse and no second click
                tb.Loaded += (a, b) => { try { tb.Focus(); } catch { } };
                return PickerPanel("Other Finish", false, wrap);
            });

            // The finish × size grid: a row per size, a column per finish, each cell a
            // tick that types its own order code beside it.
            if (_fins.Count > 0)
            {
                // Column 0 holds the size labels, with one auto-width column per ticked finish;
                // row 0 is the header.
                var gx = new Grid { Margin = new Thickness(0, 2, 0, 0) };
                gx.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                foreach (var _f in _fins) gx.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                // header row
                gx.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                var hdrS = new TextBlock { Text = "Size", FontSize = 10.5, FontWeight = FontWeights.SemiBold, Foreground = B("HnInk2"), Margin = new Thickness(4, 2, 10, 2) };
                gx.Children.Add(hdrS);
                for (int c = 0; c < _fins.Count; c++)
                {
                    // A finish with an empty name is headed "No Finish".
                    var h = new TextBlock { Text = _fins[c].Length == 0 ? "No Finish" : _fins[c], FontSize = 10.5,
                        FontWeight = FontWeights.SemiBold, Foreground = IsOwn(_fins[c]) ? B("HnAmber") : B("HnInk2"), Margin = new Thickness(6, 2, 6, 2), HorizontalAlignment = HorizontalAlignment.Center };
                    Grid.SetColumn(h, c + 1); gx.Children.Add(h);
                }
                // size rows
                foreach (var sz in _sizes)
                {
                    // The index is read before the row definition is added, so it is the new row's
                    // index; the first size lands in row 1, under the header.
                    int row = gx.RowDefinitions.Count;
                    gx.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                    var rl = new TextBlock { Text = FurnitureAssembler.Label(sz, ShelfName()), FontSize = 11.5,
                        Foreground = B("HnInk"), Margin = new Thickness(4, 2, 10, 2), VerticalAlignment = VerticalAlignment.Center };
                    Grid.SetRow(rl, row); gx.Children.Add(rl);
                    for (int c = 0; c < _fins.Count; c++)
                    {
                        // Cell returns the size's cell for that finish, and the click flips On on
                        // that same object before the redraw shows or hides its code box.
                        var cell = sz.Cell(_fins[c]);
                        // the tick and its order code in one cell
                        var chip = new Button
                        {
                            Content = cell.On ? "✓" : "",
                            Width = 22, Height = 20, Margin = new Thickness(6, 2, 6, 2),
                            Style = (Style)FindResource("PeSeg"), Padding = new Thickness(0),
                            Background = cell.On ? B("HnSel") : B("HnSunken"),
                            Foreground = B("HnSelInk"), BorderBrush = cell.On ? B("HnSelEdge") : B("HnEdge2")
                        };
                        chip.Click += (a, b) => { cell.On = !cell.On; Changed("fin"); Render(false); Guide("grid"); };
                        SetG(chip, "grid");

                        var cellCtrl = new StackPanel { Orientation = Orientation.Horizontal };
                        cellCtrl.Children.Add(chip);
                        // The code box is shown only for ticked cells; unticking here does not
                        // clear cell.Code.
                        if (cell.On)
                        {
                            // The setter writes into the cell and marks the finishes changed,
                            // without a redraw.
                            var code = Box(cell.Code, 96, t2 => { cell.Code = t2; Changed("fin"); });
                            code.Margin = new Thickness(0, 2, 6, 2);
                            code.FontFamily = new System.Windows.Media.FontFamily("Consolas");
                            Hn.Placeholder(this, code, "Order Code");
                            SetG(code, "oc");
                            cellCtrl.Children.Add(code);
                        }
                        Grid.SetRow(cellCtrl, row);
                        Grid.SetColumn(cellCtrl, c + 1);
                        gx.Children.Add(cellCtrl);
                    }
                }
                var stack = new StackPanel();
                // horizontally scrollable when the finish names are wider than the panel;
                // Disabled keeps the wheel the sheet's own scroll
                stack.Children.Add(new ScrollViewer { HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Disabled, Content = gx });
                // the number of variants the grid makes
                int v = Variants();
                // Kept in _varLine2; v == 1 picks the singular "variant".
                _varLine2 = new TextBlock { Text = v + (v == 1 ? " variant" : " variants") + " · each its own tile in Project Items and its own row in the schedule",
                    FontSize = 11, Foreground = B("HnOk"), Margin = new Thickness(0, 5, 0, 0) };
                stack.Children.Add(_varLine2);
                Row(t, "grid", "Which Size in Which Finish", stack);
            }
            else
            {
                // single: one code per size, in the size's own row
                // the one finish one column, so the column carries no name
                var tSingle = Table();
                // With no finish ticked, each size's code goes into its empty-named cell, the same
                // cell the grid heads "No Finish".
                foreach (var sz in _sizes)
                {
                    var cell = sz.Cell("");
                    var code = Box(cell.Code, 140, t2 => { cell.Code = t2; Changed("fin"); });
                    code.FontFamily = new System.Windows.Media.FontFamily("Consolas");
                    Hn.Placeholder(this, code, "Order Code");
                    SetG(code, "oc");
                    Row(tSingle, "oc", FurnitureAssembler.Label(sz, ShelfName()), code);
                }
                // The finishes table goes in first; t then points at the code table, so the shared
                // Add below places the codes under the finishes.
                group.Children.Add(t);
                t = tSingle;
            }

            group.Children.Add(t);
            // The note appears only when no finish is ticked.
            if (_fins.Count == 0)
                group.Children.Add(AdvLine("No finish ticked: each size is one variant with no finish; its order code is typed above."));
        }

        private void AddOwnFinish(string v)
        {
            // Trims first, so a name of only spaces counts as empty.
            v = (v ?? "").Trim();
            if (v.Length == 0) { Refuse("Type the finish's name first.", "ownfin", false); return; }
            // Duplicates are found without case against FinList, so "oak" is refused when "Oak" is
            // listed.
            if (FinList().Any(f => string.Equals(f, v, StringComparison.OrdinalIgnoreCase)))
            { Refuse("“" + v + "” is in the list already.", "ownfin", false); return; }
            // The name joins _own, which marks it amber, and is ticked across the sizes straight
            // away.
            _own.Add(v);
            FurnitureAssembler.TickFinish(_sizes, _fins, v);
            // Clearing _ownTyped and _picker means the field starts empty the next time it is
            // opened.
            _ownTyped = ""; _picker = null;
            Changed("fin"); Render(false);
            // The message goes through Refuse with amber set, announcing the new finish rather
            // than rejecting it.
            Refuse(v + " is yours (amber): the maker does not list it.", "fin", amber: true);
        }

        // ── the photographs, one per labelled slot ──

        private UIElement PhotoScreen()
        {
            // Two columns, one cell for each entry in PhotoSlots; _photos is keyed by the slot's
            // index in that array.
            var grid = new System.Windows.Controls.Primitives.UniformGrid { Columns = 2, Margin = new Thickness(6, 0, 6, 6) };
            for (int i = 0; i < PhotoSlots.Length; i++)
            {
                // A fresh copy for each pass; the for variable i is shared across iterations, so
                // the handlers would otherwise all see its final value.
                int slot = i;
                // A slot with no photograph leaves pSlot null, which disables Remove below.
                string pSlot; _photos.TryGetValue(slot, out pSlot);
                var cell = new StackPanel { Margin = new Thickness(0, 0, 6, 6) };
                var img = PhotoImage(pSlot);
                // When PhotoImage gives null, the frame shows the slot's name and how to fill it.
                cell.Children.Add(new Border { Height = 110, Background = Hex("#1B1E1C"), BorderBrush = B("HnEdge"), BorderThickness = new Thickness(1),
                    Child = img ?? (UIElement)new TextBlock { Text = "＋ " + PhotoSlots[slot] + "\nClick Change… or Paste", FontSize = 11,
                        TextAlignment = TextAlignment.Center, Foreground = B("HnInk3"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } });
                // LastChildFill is off so the buttons keep their size. Each is docked right in the
                // order added, so they read Change…, Paste, Remove from left to right.
                var lab = new DockPanel { Margin = new Thickness(0, 3, 0, 0), LastChildFill = false };
                lab.Children.Add(new TextBlock { Text = PhotoSlots[slot], FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = B("HnInk2"), VerticalAlignment = VerticalAlignment.Center });
                // Remove drops the slot's entry, marks the photographs changed and redraws.
                var rm = Small("Remove", () => { _photos.Remove(slot); Changed("photo"); Render(false); }); rm.IsEnabled = pSlot != null; DockPanel.SetDock(rm, Dock.Right); lab.Children.Add(rm);
                var pb = Small("Paste", () => PastePhoto(slot)); pb.Margin = new Thickness(0, 0, 4, 0); DockPanel.SetDock(pb, Dock.Right); lab.Children.Add(pb);
                var ch = Small("Change…", () => PickPhoto(slot)); ch.Margin = new Thickness(0, 0, 4, 0); DockPanel.SetDock(ch, Dock.Right); lab.Children.Add(ch);
                cell.Children.Add(lab);
                SetG(cell, "photo");
                grid.Children.Add(cell);
            }
            return grid;
        }
    }
}
