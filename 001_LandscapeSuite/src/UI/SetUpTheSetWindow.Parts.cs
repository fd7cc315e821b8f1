/*
 * Handles the pattern editor's interactions. Hook turns a press on a part box into one of three
 * things: a removal when it lands on the ✕, a drag that reorders through MoveBefore, or a click
 * that selects the part and opens OpenMenu. The menu is a popup of chips grouped by where a value
 * comes from. Hovering a chip previews the whole pattern in the matching prints line through
 * Preview. A click calls Pick, which replaces the part or adds one after WhyNotAdd's checks.
 * CloseMenu resets the selection and the preview.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using LandscapeSuite.Core;
using LandscapeSuite.Data;

namespace LandscapeSuite.UI
{
    // The parts' menu: a click on a part opens what can print there, a press and move reorders,
    // the ✕ removes it.
    public partial class SetUpTheSetWindow
    {
        /// <summary>
        /// The menu popup that is open now, or null. Its Closed handler acts only while it is still
        /// this popup.
        /// </summary>
        private Popup _pop;
        /// <summary>
        /// The press in progress on a part box, set on press and cleared on release.
        /// </summary>
        private Drag _dr;
        /// <summary>
        /// The prints line a preview has changed, together with its earlier text and brush, so
        /// Unpreview can put them back.
        /// </summary>
        private TextBlock _prevTarget;
        private string _prevText;
        private Brush _prevBrush;
        /// <summary>
        /// The guide area of the open menu, which ShowGuide writes into.
        /// </summary>
        private StackPanel _guide;

        // Why the part cannot be added: a full pattern, or a kind already in it; "" when it can.
        internal static string WhyNotAdd(List<SheetSet.Seg> L, SheetSet.Seg spec)
        {
            // Returns the reason a part cannot be added, or "" when it can.
            if (L == null) return "There is no pattern to add to.";
            if (L.Count >= MaxParts) return "This pattern is full: it holds " + MaxParts + " parts at most · remove one (its ✕) to add another";
            // Typed text, separators and dates may appear any number of times. A null spec only
            // checks for room.
            if (spec == null || spec.K == "text" || spec.K == "date") return "";
            foreach (SheetSet.Seg sg in L)
            {
                if (sg == null || sg.K != spec.K) continue;
                // Project parts count as the same kind only when they have the same field,
                // ignoring case, with a missing field read as code. So a project code and a
                // project name may both appear.
                if (spec.K == "project" && !string.Equals(sg.F ?? "code", spec.F ?? "code", StringComparison.OrdinalIgnoreCase)) continue;
                return "The " + Guides.Title(KindName(spec)) + " is already in this pattern · click it to change it, or drag it to move it";
            }
            return "";
        }

        internal static string AddPart(List<SheetSet.Seg> L, SheetSet.Seg spec)
        {
            string why = WhyNotAdd(L, spec);
            // The part is added only when the reason is empty; the reason is returned either way.
            if (why.Length == 0) L.Add(spec);
            return why;
        }

        private static string KindName(SheetSet.Seg sg)
        {
            switch (sg.K)
            {
                case "project": return SheetSet.ProjectFieldName(sg.F);
                case "drawing": return "area";
                case "sequence": return "serial";
                case "plan": return "plan name";
                case "number": return "neighbour's number";
                default: return sg.K;
            }
        }

        /// <summary>
        /// Press, move and release on one box carry out remove, drag-to-reorder and
        /// click-to-select.
        /// </summary>
        private void Hook(FrameworkElement el, List<SheetSet.Seg> L, int idx)
        {
            el.MouseLeftButtonDown += (o, e) =>
            {
                // A press on the ✕ removes the part; any other press may become a drag.
                for (DependencyObject d = e.OriginalSource as DependencyObject; d != null && d != el; d = VisualTreeHelper.GetParent(d))
                {
                    FrameworkElement fe = d as FrameworkElement;
                    if (fe != null && "x".Equals(fe.Tag))
                    {
                        e.Handled = true;
                        // idx is the part's index as of the last render, and the removal relies on
                        // it. Render then rebuilds every box with fresh indexes.
                        L.RemoveAt(idx);
                        CloseMenu();
                        Render();
                        return;
                    }
                }
                // Row is the WrapPanel holding the boxes, searched for drop targets. Start is in
                // window coordinates.
                _dr = new Drag { L = L, I = idx, Start = e.GetPosition(this), El = el, Row = el.Parent as WrapPanel };
                // Capturing the mouse keeps move and release events coming to this box even after
                // the pointer leaves it.
                el.CaptureMouse();
                e.Handled = true;
            };
            el.MouseMove += (o, e) =>
            {
                if (_dr == null || _dr.El != el) return;
                Point at = e.GetPosition(this);
                // Until the pointer has moved at least 4 px (across plus down), the press still
                // counts as a click.
                if (!_dr.Moved && Math.Abs(at.X - _dr.Start.X) + Math.Abs(at.Y - _dr.Start.Y) < 4) return;
                _dr.Moved = true;
                el.Opacity = 0.35;
                // The box under the pointer gets a 3 px left border, marking where the part would
                // land. Every other tagged box, and the dragged box itself, gets none.
                FrameworkElement target = PartAt(_dr.Row, at);
                foreach (object child in _dr.Row.Children)
                {
                    Border bd = child as Border;
                    if (bd != null && bd.Tag != null)
                        bd.BorderThickness = bd == target && bd != el ? new Thickness(3, 0, 0, 0) : new Thickness(0);
                }
            };
            el.MouseLeftButtonUp += (o, e) =>
            {
                if (_dr == null || _dr.El != el) return;
                el.ReleaseMouseCapture();
                Drag dr = _dr;
                // _dr is cleared before acting, so a stray move or release later is ignored.
                _dr = null;
                if (dr.Moved)
                {
                    FrameworkElement target = PartAt(dr.Row, e.GetPosition(this));
                    SheetSet.Seg before = target == null ? null : target.Tag as SheetSet.Seg;
                    // Dropping on a part inserts the dragged part before it. Dropping on itself or
                    // on empty space leaves the order unchanged.
                    if (before != null && before != dr.L[dr.I]) MoveBefore(dr.L, dr.I, before);
                    CloseMenu();
                    Render();
                    return;
                }
                // A click on the part whose menu is already open closes that menu.
                if (ReferenceEquals(_selL, dr.L) && _selI == dr.I) { CloseMenu(); Render(); return; }
                _selL = dr.L;
                _selI = dr.I;
                Render();
                // After the render the box is new, so it is looked up again by its segment before
                // the menu opens on it.
                FrameworkElement box = BoxOf(dr.L, dr.I);
                if (box != null) OpenMenu(box, dr.L, dr.I);
            };
        }

        /// <summary>
        /// Moves the item at from so it sits just before tgt. Moving D before B in [A, B, C, D]:
        /// remove D, B is at 1, result [A, D, B, C]. Moving A before C: remove A, C is at 1, result
        /// [B, A, C, D].
        /// </summary>
        internal static void MoveBefore<T>(List<T> list, int from, T tgt) where T : class
        {
            if (list == null || from < 0 || from >= list.Count || tgt == null) return;
            T item = list[from];
            // Uses reference equality: an item moved before itself stays where it is.
            if (item == tgt) return;
            list.RemoveAt(from);
            int at = list.IndexOf(tgt);
            // If tgt is not in the list, the item goes back to where it was.
            if (at < 0) { list.Insert(from, item); return; }
            list.Insert(at, item);
        }

        // The painted box of a part, found by its part.
        private FrameworkElement BoxOf(List<SheetSet.Seg> L, int i)
        {
            // Scans _ui for the segment at index i; an index out of range gives null.
            if (i < 0 || i >= L.Count) return null;
            foreach (KeyValuePair<SheetSet.Seg, PartUi> kv in _ui)
            {
                if (kv.Key == L[i]) return kv.Value.Sep ? (FrameworkElement)kv.Value.Val : kv.Value.Pv;
            }
            return null;
        }

        // The part under a point in window coordinates.
        private FrameworkElement PartAt(WrapPanel row, Point winPt)
        {
            // Tests the rectangle of each tagged, visible child in window coordinates. A child
            // whose transform throws is skipped.
            if (row == null) return null;
            foreach (object child in row.Children)
            {
                FrameworkElement fe = child as FrameworkElement;
                if (fe == null || fe.Tag == null || !fe.IsVisible) continue;
                try
                {
                    Point p = fe.TransformToAncestor(this).Transform(new Point(0, 0));
                    if (winPt.X >= p.X && winPt.X < p.X + fe.ActualWidth && winPt.Y >= p.Y && winPt.Y < p.Y + fe.ActualHeight) return fe;
                }
                catch { }
            }
            return null;
        }

        private void CloseMenu()
        {
            // Closes the popup first, then clears the selection and any preview. Callers render
            // when needed.
            if (_pop != null) { _pop.IsOpen = false; _pop = null; }
            _selL = null;
            _selI = -1;
            Unpreview();
        }

        // The menu for a part (i in range) or for a new one (i = -1): the project fields, this
        // sheet's parts, the stage, the key plan's, typed text, separators and the date, with a
        // guide that reads out the hovered part.
        private void OpenMenu(FrameworkElement anchor, List<SheetSet.Seg> L, int i)
        {
            // Only one menu is open at a time, so the old one is closed first.
            if (_pop != null) { _pop.IsOpen = false; _pop = null; }
            // sg is the part being changed, or null when adding.
            SheetSet.Seg sg = i >= 0 && i < L.Count ? L[i] : null;
            StackPanel menu = new StackPanel { Width = 440 };
            Border frame = new Border
            {
                Child = menu, Background = Hn.Br(this, "HnPanel"), BorderBrush = Hn.Br(this, "HnEdge2"),
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(3), Margin = new Thickness(0, 0, 8, 8),
                Effect = new DropShadowEffect { BlurRadius = 18, ShadowDepth = 6, Opacity = 0.6 }
            };
            // StaysOpen false closes the popup on a click outside. Its Closed handler then clears
            // the selection and renders, but only if no newer popup has replaced it.
            Popup pop = new Popup { PlacementTarget = anchor, Placement = PlacementMode.Bottom, StaysOpen = false,
                AllowsTransparency = true, Child = frame, VerticalOffset = 2 };
            pop.Closed += (o, e) =>
            {
                if (ReferenceEquals(_pop, pop)) { _pop = null; _selL = null; _selI = -1; Unpreview(); Render(); }
            };
            // Escape closes the menu and renders, the same as the esc text.
            frame.KeyDown += (o, e) =>
            {
                if (e.Key == Key.Escape) { e.Handled = true; CloseMenu(); Render(); }
            };
            _pop = pop;

            DockPanel top = new DockPanel { Margin = new Thickness(10, 6, 10, 2) };
            TextBlock esc = new TextBlock { Text = "esc", FontSize = 10, Foreground = Hn.Br(this, "HnInk3"), Cursor = Cursors.Hand, VerticalAlignment = VerticalAlignment.Center };
            esc.MouseLeftButtonUp += (o, e) => { CloseMenu(); Render(); };
            DockPanel.SetDock(esc, Dock.Right);
            top.Children.Add(esc);
            top.Children.Add(new TextBlock { Text = sg != null ? "What Prints Here" : "Add a Part", FontSize = 10, FontWeight = FontWeights.SemiBold, Foreground = Hn.Br(this, "HnInk3") });
            menu.Children.Add(top);

            // isCur marks the chip that matches the current part: same K, and for project parts
            // the same field, with a missing one read as code.
            Func<string, string, bool> isCur = (k, f) => sg != null && sg.K == k && (f == null || string.Equals(sg.F ?? "code", f, StringComparison.OrdinalIgnoreCase));
            ProjectSheet sample = SampleOrFirst();

            WrapPanel project = new WrapPanel();
            foreach (string field in SheetSet.ProjectFields)
            {
                SheetSet.Seg spec = new SheetSet.Seg { K = "project", F = field };
                project.Children.Add(Chip(L, i, spec, SheetSet.SegText(spec, sample, _ctx), Guides.Title(SheetSet.ProjectFieldName(field)), isCur("project", field), field));
            }
            menu.Children.Add(Group("Project Info · Typed There", project));

            // When a serial is being changed, its scope and digits carry over to the chip, with
            // Pad below 1 taken as 1. A new serial counts per category with 2 digits.
            string scope = sg != null && sg.K == "sequence" ? sg.Scope ?? "set" : "category";
            int pad = sg != null && sg.K == "sequence" ? Math.Max(1, sg.Pad) : 2;
            WrapPanel sheet = new WrapPanel();
            SheetSet.Seg cat = new SheetSet.Seg { K = "category" };
            sheet.Children.Add(Chip(L, i, cat, SheetSet.SegText(cat, sample, _ctx), "Category", isCur("category", null), "category"));
            SheetSet.Seg serial = new SheetSet.Seg { K = "sequence", Scope = scope, Pad = pad };
            sheet.Children.Add(Chip(L, i, serial, SheetSet.SegText(serial, sample, _ctx), "Serial", isCur("sequence", null), "sequence"));
            SheetSet.Seg level = new SheetSet.Seg { K = "level" };
            sheet.Children.Add(Chip(L, i, level, SheetSet.SegText(level, sample, _ctx), "Level", isCur("level", null), "level"));
            SheetSet.Seg area = new SheetSet.Seg { K = "drawing" };
            sheet.Children.Add(Chip(L, i, area, SheetSet.SegText(area, sample, _ctx), "Area · The File's Code", isCur("drawing", null), "drawing"));
            SheetSet.Seg planName = new SheetSet.Seg { K = "plan" };
            sheet.Children.Add(Chip(L, i, planName, SheetSet.SegText(planName, sample, _ctx), "Plan Name", isCur("plan", null), "plan"));
            menu.Children.Add(Group("This Sheet", sheet,
                Door("Category Codes ▸", () => { CloseMenu(); OpenCodes("cat"); }),
                Door("Drawing Codes ▸", () => { CloseMenu(); OpenCodes("dwg"); })));

            if (isCur("sequence", null))
            {
                StackPanel line = OptsLine("serial", "restarts");
                ComboBox cb = new ComboBox { Height = 20, FontSize = 10.5, MinWidth = 190, VerticalContentAlignment = VerticalAlignment.Center };
                string[] scopes = { "set", "category", "catlevel", "drawing" };
                foreach (string t in new[] { "over the whole set", "per category", "per category and level", "per drawing" }) cb.Items.Add(t);
                // An unknown scope selects the first entry, over the whole set.
                int at = Array.IndexOf(scopes, sg.Scope ?? "set");
                cb.SelectedIndex = at < 0 ? 0 : at;
                cb.SelectionChanged += (o, e) =>
                {
                    // Scope and digits change the open segment itself, which is the list's own
                    // entry, so Soft shows the change without closing the menu.
                    if (cb.SelectedIndex >= 0) { sg.Scope = scopes[cb.SelectedIndex]; Soft(); }
                };
                line.Children.Add(cb);
                line.Children.Add(Dim("  digits ", 0));
                TextBox padBox = Cell(sg.Pad.ToString(), 34);
                Hn.NumericOnly(padBox);
                padBox.Height = 20;
                padBox.Margin = new Thickness(0);
                padBox.TextChanged += (o, e) =>
                {
                    int n;
                    // Digits from 1 to 6 are accepted. Other text is ignored, and the last value
                    // stays.
                    if (int.TryParse(padBox.Text, out n) && n > 0 && n < 7 && n != sg.Pad) { sg.Pad = n; Soft(); }
                };
                line.Children.Add(padBox);
                menu.Children.Add(line);
            }

            if (isCur("level", null))
            {
                StackPanel line = OptsLine("level", "typed on the sheet's row where it differs · default");
                TextBox dBox = Cell(_nm.LevelDefault ?? "", 44);
                dBox.Height = 20;
                dBox.Margin = new Thickness(0);
                dBox.HorizontalContentAlignment = HorizontalAlignment.Left;
                // The level default is stored, trimmed, on every keystroke.
                dBox.TextChanged += (o, e) => { _nm.LevelDefault = dBox.Text.Trim(); Soft(); };
                line.Children.Add(dBox);
                line.Children.Add(Dim("  00 masterplan · GF · B1 · M1 …", 0));
                menu.Children.Add(line);
            }

            WrapPanel stage = new WrapPanel();
            SheetSet.Seg stageSeg = new SheetSet.Seg { K = "stage" };
            stage.Children.Add(Chip(L, i, stageSeg, SheetSet.SegText(stageSeg, sample, _ctx), "Stage", isCur("stage", null), "stage"));
            menu.Children.Add(Group("The Project · " + (string.IsNullOrEmpty(_ctx.Stage) ? "No Stage Yet" : _ctx.Stage), stage,
                Door("Stage Codes ▸", () => { CloseMenu(); OpenCodes("stg"); })));

            // A cut part keeps its per setting; a new one counts per plan, with 2 digits.
            string per = sg != null && sg.K == "cut" ? sg.Per ?? "plan" : "plan";
            WrapPanel keyPlan = new WrapPanel();
            SheetSet.Seg cut = new SheetSet.Seg { K = "cut", Per = per, Pad = 2 };
            keyPlan.Children.Add(Chip(L, i, cut, SheetSet.SegText(cut, sample, _ctx), "Cut", isCur("cut", null), "cut"));
            SheetSet.Seg zone = new SheetSet.Seg { K = "zone" };
            keyPlan.Children.Add(Chip(L, i, zone, SheetSet.SegText(zone, sample, _ctx), "Zone", isCur("zone", null), "zone"));
            // The neighbour's number is offered only in the match line's pattern.
            if (ReferenceEquals(L, _nm.Match))
            {
                SheetSet.Seg number = new SheetSet.Seg { K = "number" };
                keyPlan.Children.Add(Chip(L, i, number, SheetSet.NumberFor(sample, _ctx), "The Neighbour's Number", isCur("number", null), "cut"));
            }
            menu.Children.Add(Group("Key Plan · Plan Sheets Only", keyPlan));

            if (isCur("cut", null))
            {
                StackPanel line = OptsLine("cut", "");
                // Index 0 prints the cut's label on the plan, and index 1 its number within its
                // zone.
                Grid seg = Hn.Seg(this, new[] { "its label on the plan · C6", "its number in its zone · 06" }, per == "zone" ? 1 : 0, k =>
                {
                    sg.Per = k == 1 ? "zone" : "plan";
                    Soft();
                });
                seg.Width = 300;
                seg.Margin = new Thickness(0);
                line.Children.Add(seg);
                menu.Children.Add(line);
            }

            WrapPanel typed = new WrapPanel();
            DockPanel entry = new DockPanel { Margin = new Thickness(10, 2, 10, 4), LastChildFill = true };
            Button use = Hn.BtnSmall(this, "Use", null);
            use.Height = 22;
            use.Margin = new Thickness(6, 0, 0, 0);
            DockPanel.SetDock(use, Dock.Right);
            entry.Children.Add(use);
            // The text box starts with the current word only when a typed word, not a separator,
            // is being changed.
            string typedText = sg != null && sg.K == "text" && !IsSep(sg) ? sg.V : "";
            TextBox tin = new TextBox
            {
                Text = typedText ?? "", Height = 24, FontSize = 12, FontFamily = new FontFamily("Consolas"),
                VerticalContentAlignment = VerticalAlignment.Center, Padding = new Thickness(6, 0, 6, 0),
                Background = new SolidColorBrush(Color.FromRgb(26, 26, 26)), BorderBrush = Hn.Br(this, "HnSelEdge"),
                BorderThickness = new Thickness(1), Foreground = Brushes.White
            };
            Hn.Placeholder(this, tin, "DRG · LS · any text");
            Action useIt = () =>
            {
                string v = Hn.RealText(tin);
                // Empty text is not used.
                if (v.Length == 0) return;
                Pick(L, i, new SheetSet.Seg { K = "text", V = v });
            };
            use.Click += (o, e) => useIt();
            tin.KeyDown += (o, e) =>
            {
                if (e.Key == Key.Return) { e.Handled = true; useIt(); }
            };
            tin.MouseEnter += (o, e) => ShowGuide("text");
            entry.Children.Add(tin);
            // Four separator chips. The empty string shows as "none" and prints nothing.
            foreach (string s in new[] { "-", ".", "_", "" })
            {
                SheetSet.Seg sep = new SheetSet.Seg { K = "text", V = s };
                typed.Children.Add(Chip(L, i, sep, s.Length == 0 ? "none" : s, "Separator",
                    sg != null && IsSep(sg) && string.Equals(sg.V ?? "", s, StringComparison.Ordinal), "sep"));
            }
            SheetSet.Seg date = new SheetSet.Seg { K = "date" };
            typed.Children.Add(Chip(L, i, date, SheetSet.SegText(date, sample, _ctx), "Date · The Issue Date", isCur("date", null), "date"));
            menu.Children.Add(GroupHead("Typed · The Same On Every Sheet"));
            menu.Children.Add(entry);
            typed.Margin = new Thickness(8, 0, 8, 4);
            menu.Children.Add(typed);

            _guide = new StackPanel { MinHeight = 80, Margin = new Thickness(10, 6, 10, 8) };
            _guide.Children.Add(new TextBlock { Text = "hover a part to read what it is and what it prints", FontSize = 10.5,
                FontStyle = FontStyles.Italic, Foreground = Hn.Br(this, "HnInk3") });
            menu.Children.Add(new Border { Child = _guide, BorderBrush = Hn.Br(this, "HnRowLine"), BorderThickness = new Thickness(0, 1, 0, 0),
                Background = new SolidColorBrush(Color.FromRgb(51, 51, 51)) });
            // The guide is sized to its tallest text, so hovering never makes the menu jump.
            List<string> gkeys = new List<string>();
            foreach (string key in SheetSet.ProjectFields) gkeys.Add(key);
            gkeys.AddRange(new[] { "category", "sequence", "level", "drawing", "stage", "cut", "zone", "text", "sep", "date" });
            UIElement hover = _guide.Children.Count > 0 ? _guide.Children[0] : null;
            // NeverGrow.Tallest is given the menu's width, one index per guide key, and a call
            // that shows each key's guide. The last action puts back the hover hint.
            NeverGrow.Tallest(_guide, menu.Width, gkeys.Count, k => ShowGuide(gkeys[k]), () =>
            {
                _guide.Children.Clear();
                if (hover != null) _guide.Children.Add(hover);
            });
            pop.IsOpen = true;
            // When a typed word is being changed, the text box gets focus with its text selected
            // once input is processed.
            if (sg != null && sg.K == "text" && !IsSep(sg))
                tin.Dispatcher.BeginInvoke(new Action(() => { tin.Focus(); tin.SelectAll(); }), DispatcherPriority.Input);
        }

        /// <summary>
        /// A group's title line, with its door buttons docked to the right.
        /// </summary>
        private UIElement GroupHead(string title, params UIElement[] doors)
        {
            DockPanel row = new DockPanel { Margin = new Thickness(10, 5, 10, 2), LastChildFill = true };
            StackPanel right = new StackPanel { Orientation = Orientation.Horizontal };
            foreach (UIElement d in doors) right.Children.Add(d);
            DockPanel.SetDock(right, Dock.Right);
            row.Children.Add(right);
            row.Children.Add(new TextBlock { Text = title, FontSize = 9.5, Foreground = Hn.Br(this, "HnInk3"), VerticalAlignment = VerticalAlignment.Center });
            return new Border { Child = row, BorderBrush = Hn.Br(this, "HnRowLine"), BorderThickness = new Thickness(0, 1, 0, 0) };
        }

        private UIElement Group(string title, WrapPanel chips, params UIElement[] doors)
        {
            StackPanel group = new StackPanel();
            group.Children.Add(GroupHead(title, doors));
            chips.Margin = new Thickness(8, 0, 8, 4);
            group.Children.Add(chips);
            return group;
        }

        private Button Door(string text, Action act)
        {
            Button b = Hn.BtnSmall(this, text, act);
            b.Height = 16;
            b.FontSize = 9.5;
            b.Margin = new Thickness(4, 0, 0, 0);
            b.Padding = new Thickness(6, 0, 6, 0);
            return b;
        }

        private StackPanel OptsLine(string key, string text)
        {
            StackPanel line = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(10, 0, 10, 6) };
            line.Children.Add(new TextBlock { Text = key, FontFamily = new FontFamily("Consolas"), FontSize = 10.5,
                Foreground = Hn.Br(this, "HnSelEdge"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
            if (!string.IsNullOrEmpty(text)) line.Children.Add(Dim(text + " ", 0));
            return line;
        }

        // One choice in the menu: what it would print and its name. Hovering previews it in the
        // pattern; a choice the pattern cannot take is dimmed with the reason.
        private FrameworkElement Chip(List<SheetSet.Seg> L, int i, SheetSet.Seg spec, string value, string label, bool cur, string guideKey)
        {
            // Empty or "??" values, except typed text, show in amber.
            bool bad = spec.K != "text" && (value.Length == 0 || value == "??");
            StackPanel inner = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
            inner.Children.Add(new TextBlock { Text = value.Length == 0 ? "?" : value, FontFamily = new FontFamily("Consolas"), FontSize = 13,
                Foreground = bad ? Hn.Br(this, "HnAmber") : Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, TextAlignment = TextAlignment.Center });
            inner.Children.Add(new TextBlock { Text = label, FontSize = 9,
                Foreground = cur ? new SolidColorBrush(Color.FromRgb(221, 232, 243)) : Hn.Br(this, "HnInk2"), HorizontalAlignment = HorizontalAlignment.Center });
            Border ch = new Border
            {
                Child = inner, MinWidth = 50, Padding = new Thickness(8, 3, 8, 2), Margin = new Thickness(2),
                CornerRadius = new CornerRadius(3), BorderThickness = new Thickness(1), Cursor = Cursors.Hand,
                Background = cur ? Hn.Br(this, "HnSel") : new SolidColorBrush(Color.FromRgb(42, 42, 42)),
                BorderBrush = cur ? Hn.Br(this, "HnSelEdge") : Hn.Br(this, "HnEdge2")
            };
            ch.MouseEnter += (o, e) =>
            {
                // The current chip keeps its selected colours on hover.
                if (!cur)
                {
                    ch.BorderBrush = new SolidColorBrush(Color.FromRgb(138, 138, 138));
                    ch.Background = new SolidColorBrush(Color.FromRgb(52, 52, 52));
                }
                // Hovering previews the pattern with this choice and shows its guide; leaving
                // restores the original.
                Preview(L, i, spec);
                ShowGuide(guideKey);
            };
            ch.MouseLeave += (o, e) =>
            {
                if (!cur)
                {
                    ch.BorderBrush = Hn.Br(this, "HnEdge2");
                    ch.Background = new SolidColorBrush(Color.FromRgb(42, 42, 42));
                }
                Unpreview();
            };
            ch.MouseLeftButtonUp += (o, e) => { e.Handled = true; Pick(L, i, spec); };
            // When adding, a chip the pattern cannot take is dimmed and carries the reason. A
            // click still calls Pick, which then shows the reason.
            if (i < 0 || i >= L.Count)
            {
                string why = WhyNotAdd(L, spec);
                if (why.Length > 0) { ch.Opacity = 0.45; ch.ToolTip = why; }
            }
            return ch;
        }

        // A choice replaces the part, or is added when the menu was opened from the +.
        private void Pick(List<SheetSet.Seg> L, int i, SheetSet.Seg spec)
        {
            // Changing a part replaces it in place; the WhyNotAdd checks apply only to adding.
            if (i >= 0 && i < L.Count)
            {
                L[i] = spec;
                CloseMenu();
                Render();
                return;
            }
            // Adding goes through AddPart. A refusal leaves the list as it was and shows the
            // reason in amber after the render.
            string why = AddPart(L, spec);
            CloseMenu();
            Render();
            if (why.Length > 0) Foot("amber", why);
        }

        // The pattern as it would print with the hovered choice, shown in place until the hover ends.
        private void Preview(List<SheetSet.Seg> L, int i, SheetSet.Seg spec)
        {
            // Works on a copy, so the pattern itself is untouched.
            List<SheetSet.Seg> trial = new List<SheetSet.Seg>(L);
            if (i >= 0 && i < trial.Count) trial[i] = spec;
            else trial.Add(spec);
            ProjectSheet sample = SampleOrFirst();
            StringBuilder text = new StringBuilder();
            foreach (SheetSet.Seg sg in trial) text.Append(SheetSet.SegText(sg, sample, _ctx));
            // The target depends on which list L is: the match line's, the title's, or otherwise
            // the number's.
            TextBlock target = ReferenceEquals(L, _nm.Match) ? _printsMatch : ReferenceEquals(L, _nm.Words) ? _printsWords : _printsTitle;
            if (target == null) return;
            // Only the first preview saves the original, so moving from chip to chip still
            // restores the true text.
            if (_prevTarget == null)
            {
                _prevTarget = target;
                _prevText = target.Text;
                _prevBrush = target.Foreground;
            }
            // The title goes through SheetSet.Words, the match line gets the "^ " prefix, and the
            // number is the parts joined together.
            target.Text = ReferenceEquals(L, _nm.Words)
                ? SheetSet.Words(trial, sample, _ctx)
                : (ReferenceEquals(L, _nm.Match) ? "^ " : "") + text.ToString();
            target.Foreground = Hn.Br(this, "HnSelEdge");
        }

        private void Unpreview()
        {
            // Does nothing when no preview is showing.
            if (_prevTarget == null) return;
            _prevTarget.Text = _prevText;
            _prevTarget.Foreground = _prevBrush;
            _prevTarget = null;
        }

        private void ShowGuide(string key)
        {
            if (_guide == null) return;
            // Each key's panel replaces the previous one.
            _guide.Children.Clear();
            _guide.Children.Add(Guides.Panel(this, key));
        }

        // The code tables in a dialog: the drawing codes, or the stage codes with their presets.
        // The category codes are the table on this page itself.
        private void OpenCodes(string which)
        {
            // The category codes are this page's right-hand table, so "cat" only closes the menu
            // and points there.
            if (which == "cat")
            {
                CloseMenu();
                Foot("ok", "The category codes are the table on the right of this page");
                return;
            }
            string title = which == "dwg" ? "Sheet-Number Codes · Drawings" : "Sheet-Number Codes · Stages";
            string lead = which == "dwg"
                ? "What [area] prints for each file — the area it covers: KM1, a building, a parcel. Empty prints the file name."
                : "What [stage] prints for the stage the project is in. The stage itself is the hub's.";
            AskWindow ask = new AskWindow(this, title, lead, "Done") { Width = 540 };
            StackPanel rows = new StackPanel();
            // fill rebuilds the rows. The stage presets call it after replacing all the stage
            // codes.
            Action fill = null;
            if (which == "dwg")
            {
                fill = () =>
                {
                    rows.Children.Clear();
                    if (_dwgs.Count == 0) rows.Children.Add(Dim("no drawings in the project yet — add them in Drawings", 0));
                    foreach (ProjectDrawing d in _dwgs)
                    {
                        ProjectDrawing dd = d;
                        DockPanel row = new DockPanel { Height = 26, LastChildFill = true };
                        string cur;
                        _nm.DwgCodes.TryGetValue(dd.Path ?? "", out cur);
                        TextBox box = Cell(cur ?? "", 70);
                        box.HorizontalContentAlignment = HorizontalAlignment.Left;
                        if (string.IsNullOrEmpty(cur)) Hn.Placeholder(this, box, "KM1");
                        // Codes are written as typed, without calling Soft; the Render after the
                        // dialog closes shows them.
                        box.TextChanged += (o, e) => { _nm.DwgCodes[dd.Path ?? ""] = Hn.RealText(box).Trim(); };
                        DockPanel.SetDock(box, Dock.Right);
                        row.Children.Add(box);
                        TextBlock file = Mono(dd.FileName, "HnInk2");
                        file.Margin = new Thickness(0, 0, 8, 0);
                        file.ToolTip = dd.Path;
                        row.Children.Add(file);
                        rows.Children.Add(row);
                    }
                };
            }
            else
            {
                WrapPanel presets = new WrapPanel { Margin = new Thickness(0, 0, 0, 6) };
                presets.Children.Add(Dim("start from ", 0));
                foreach (string presetName in SheetSet.StagePresetNames)
                {
                    string preset = presetName;
                    Button b = Hn.BtnSmall(this, preset, () =>
                    {
                        // A preset replaces every stage code.
                        _nm.StageCodes = SheetSet.StagePreset(preset);
                        fill();
                    });
                    b.Margin = new Thickness(0, 0, 6, 0);
                    presets.Children.Add(b);
                }
                ask.Body.Children.Add(presets);
                fill = () =>
                {
                    rows.Children.Clear();
                    // One row per stage name from Db.StageNames, with the project's current stage
                    // in the brighter ink.
                    foreach (string stageName in Db.StageNames)
                    {
                        string ss = stageName;
                        bool here = string.Equals(stageName, _ctx.Stage, StringComparison.OrdinalIgnoreCase);
                        DockPanel row = new DockPanel { Height = 26, LastChildFill = true };
                        TextBlock name = Dim(stageName, 170);
                        if (here) name.Foreground = Hn.Br(this, "HnInk");
                        row.Children.Add(name);
                        string code;
                        _nm.StageCodes.TryGetValue(ss, out code);
                        TextBox box = Cell(code ?? "", 56);
                        box.HorizontalContentAlignment = HorizontalAlignment.Left;
                        box.TextChanged += (o, e) => { _nm.StageCodes[ss] = box.Text.Trim(); };
                        DockPanel.SetDock(box, Dock.Left);
                        row.Children.Add(box);
                        row.Children.Add(Dim(here ? "  the project is here" : "", 0));
                        rows.Children.Add(row);
                    }
                };
            }
            fill();
            ask.Body.Children.Add(rows);
            // The dialog is modal, and the page renders again however it closes.
            ask.ShowDialog();
            Render();
        }

        private class Drag
        {
            public List<SheetSet.Seg> L;
            public int I;
            public bool Moved;
            public Point Start;
            public FrameworkElement El;
            public WrapPanel Row;
        }
    }
}
