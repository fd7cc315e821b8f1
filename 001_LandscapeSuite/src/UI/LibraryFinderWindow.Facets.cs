/*
 * Builds the bodies of the finder's filter drawers (family tiles with a row of member chips,
 * source rows, a month grid with season shortcuts) and repaints them from the shared picks. Each
 * clickable element is registered as an OptEl in _optEls with a Paint delegate; clicks change the
 * per-facet sets returned by Sel and then call Refresh(false) or Tick, and SyncFacets walks
 * _optEls to recolour everything from those sets. The family tiles and the chip row under them
 * share _fam, _famFacet and _famLine, so FillFamLine only does work after CatGroupsBody has stored
 * them. BuildActive lists the current search and picks as removable chips, and the static helpers
 * at the end parse text, numbers and colours, find pictures and build facet definitions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using LandscapeSuite.Core;

namespace LandscapeSuite.UI
{
    public partial class LibraryFinderWindow : Window
    {
        // ==================================================================== build
        UIElement CatGroupsBody(FacetDef f)
        {
            _famFacet = f;                                                        // remembered, so the row under the tile bank can be rebuilt
            var stack = new StackPanel();
            var grid = new UniformGrid { Columns = 3 };
            // Counts only families with at least one member on this facet; when it stays zero the
            // whole body is null.
            int shown = 0;
            foreach (string fam in Families)
            {
                string famName = fam;
                var members = FamilyMembers(f, famName);                          // the exact values this family indexes, by their counts
                if (members.Count == 0) continue;
                shown++;
                // The tile shows the total across its members, e.g. members counted 4 and 7 give a
                // tile reading 11.
                int n = members.Sum(m => m.Count);
                var stackEl = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
                System.Windows.Shapes.Path glyph = null;
                // A glyph is drawn only when the family has a geometry string; without one the
                // tile is name and count only, and Paint skips the stroke.
                if (FamilyGlyph.TryGetValue(famName, out string geo))
                {
                    glyph = new System.Windows.Shapes.Path { Data = Geometry.Parse(geo), Stroke = B("HnInk2"), StrokeThickness = 1.5,
                        StrokeLineJoin = PenLineJoin.Round, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
                        Width = 18, Height = 18, Stretch = Stretch.Uniform };
                    stackEl.Children.Add(glyph);
                }
                var nm = new TextBlock { Text = famName, FontSize = 9.5, FontWeight = FontWeights.SemiBold, TextAlignment = TextAlignment.Center,
                    Margin = new Thickness(0, 1, 0, 0) };
                var ct = new TextBlock { Text = n.ToString(), FontSize = 9, TextAlignment = TextAlignment.Center };
                stackEl.Children.Add(nm); stackEl.Children.Add(ct);
                // The underline follows _fam, the family last picked by tile, not the selection
                // itself, so it can be amber even when another Paint call turns the tile off.
                var underline = new Border { Height = 2, Background = Clear, VerticalAlignment = VerticalAlignment.Bottom };
                var inner = new Grid();
                inner.Children.Add(stackEl); inner.Children.Add(underline);
                var tile = new Border { Height = 50, Margin = new Thickness(0, 0, 4, 4), BorderThickness = new Thickness(1), Cursor = Cursors.Hand, Child = inner,
                    ToolTip = famName + "  ·  " + n + " — the tile picks the whole family" };
                // The "fam:" prefix tells SyncFacets to light this tile when any member value is
                // picked, rather than looking its Value up in a set directly.
                var el = new OptEl { Facet = "fam:" + f.Id, Value = famName, El = tile };
                void Paint(bool on)
                {
                    tile.Background    = on ? B("HnSel") : B("HnSunken");
                    tile.BorderBrush   = on ? B("HnSelEdge") : B("HnEdge2");
                    nm.Foreground      = on ? B("HnSelInk") : B("HnInk2");
                    ct.Foreground      = on ? B("HnSelInk") : B("HnInk3");
                    if (glyph != null) glyph.Stroke = on ? B("HnSelInk") : B("HnInk2");
                    underline.Background = string.Equals(_fam, famName, StringComparison.OrdinalIgnoreCase) ? B("HnAmber") : Clear;
                }
                el.Paint = Paint; Paint(false);
                // Hover only changes the border while none of the family's values are picked, so a
                // selected tile keeps its selected edge.
                tile.MouseEnter += (a, b) => { if (!Sel(f.Id).Overlaps(members.Select(m => m.V))) tile.BorderBrush = B("HnSelEdge"); };
                tile.MouseLeave += (a, b) => { if (!Sel(f.Id).Overlaps(members.Select(m => m.V))) tile.BorderBrush = B("HnEdge2"); };
                // A tile click toggles the whole family: if it is the held family, _fam is cleared
                // and every member value removed; otherwise it becomes _fam and every member value
                // is added. Values of a previously held family are left in the set, e.g. holding A
                // then clicking B keeps A's values and adds B's.
                tile.MouseLeftButtonUp += (a, b) =>
                {
                    var set = Sel(f.Id);
                    var names = members.Select(m => m.V).ToList();
                    if (string.Equals(_fam, famName, StringComparison.OrdinalIgnoreCase)) { _fam = null; foreach (string v in names) set.Remove(v); }
                    else { _fam = famName; foreach (string v in names) set.Add(v); }
                    Refresh(false);
                };
                _optEls.Add(el);
                grid.Children.Add(tile);
            }
            if (shown == 0) return null;                                          // none of these belongs to this shelf — the drawer does not exist here
            stack.Children.Add(grid);
            // The chip row is created once here and refilled by FillFamLine each time SyncFacets
            // runs.
            _famLine = new WrapPanel { Margin = new Thickness(0, 1, 0, 0) };
            stack.Children.Add(new Border { BorderBrush = B("HnRowLine"), BorderThickness = new Thickness(0, 1, 0, 0), Padding = new Thickness(0, 5, 0, 0),
                Margin = new Thickness(0, 1, 0, 0), Child = _famLine });
            FillFamLine();
            return stack;
        }
        void FillFamLine()
        {
            // Nothing to fill until a family body has been built.
            if (_famLine == null || _famFacet == null) return;
            _famLine.Children.Clear();
            var f = _famFacet;
            // The row is hidden whenever no family is held or the held family has no members on
            // this facet.
            if (string.IsNullOrEmpty(_fam)) { _famLine.Visibility = Visibility.Collapsed; return; }
            var members = FamilyMembers(f, _fam);
            if (members.Count == 0) { _famLine.Visibility = Visibility.Collapsed; return; }
            _famLine.Visibility = Visibility.Visible;
            var set = Sel(f.Id);
            // names keeps the FamilyMembers order and is used for the all-on and none-on tests;
            // the chips themselves are drawn sorted by label.
            var names = members.Select(m => m.V).ToList();
            foreach (var m in members.OrderBy(x => x.L, StringComparer.OrdinalIgnoreCase))
            {
                // on is a snapshot taken when the chip is built; chips are rebuilt on every
                // repaint, so the hover test stays in step.
                bool on = set.Contains(m.V);
                var lab = new StackPanel { Orientation = Orientation.Horizontal };
                lab.Children.Add(new TextBlock { Text = m.L, FontSize = 10, Foreground = on ? B("HnSelInk") : B("HnInk2"),
                    VerticalAlignment = VerticalAlignment.Center });
                lab.Children.Add(new TextBlock { Text = m.Count.ToString(), FontSize = 9, Foreground = on ? B("HnSelDim") : B("HnInk3"),
                    Margin = new Thickness(3, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
                var chip = new Border { Height = 17, Padding = new Thickness(6, 0, 6, 0), Margin = new Thickness(0, 0, 3, 3),
                    Background = on ? B("HnSel") : Clear, BorderBrush = Clear, BorderThickness = new Thickness(1),
                    Cursor = Cursors.Hand, Child = lab, Tag = "cat:" + m.V };
                chip.MouseEnter += (a, b) => { if (!on) chip.BorderBrush = B("HnEdge2"); };
                chip.MouseLeave += (a, b) => { chip.BorderBrush = Clear; };
                string v = m.V;
                chip.MouseLeftButtonUp += (a, b) =>
                {
                    // With members x, y and z all picked, clicking y leaves only y; with only y
                    // picked, clicking y removes it and, as none remain, puts x, y and z back;
                    // with only x picked, clicking y adds y.
                    if (names.Where(set.Contains).ToList().Count == names.Count) { foreach (string n in names) set.Remove(n); set.Add(v); }   // all on → keep only this one
                    else if (set.Contains(v)) { set.Remove(v); if (!names.Any(set.Contains)) foreach (string n in names) set.Add(n); }              // last one off → all back on
                    else set.Add(v);
                    Refresh(false);
                };
                _famLine.Children.Add(chip);
            }
        }
        UIElement SourcesBody(FacetDef f)
        {
            var stack = new StackPanel();
            foreach (var o in f.Opts)
            {
                // Counted facets hide options with a zero count; uncounted facets show every
                // option, zero counts included.
                if (f.Counted && o.Count == 0) continue;
                // The glyph and count are docked left and right before the text stack is added, so
                // the text, as last child, fills the middle.
                var row = new DockPanel { LastChildFill = true };
                var gl = new TextBlock { Text = o.Glyph, FontSize = 14, Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
                DockPanel.SetDock(gl, Dock.Left); row.Children.Add(gl);
                var ct = new TextBlock { Text = o.Count.ToString(), FontSize = 10.5, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
                DockPanel.SetDock(ct, Dock.Right); row.Children.Add(ct);
                var txt = new StackPanel();
                var t1 = new TextBlock { Text = o.L, FontSize = 11, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
                var t2 = new TextBlock { Text = o.Sub, FontSize = 9.5, Foreground = B("HnInk3"), TextWrapping = TextWrapping.Wrap };
                txt.Children.Add(t1); txt.Children.Add(t2); row.Children.Add(txt);
                var border = new Border { Padding = new Thickness(7, 5, 7, 5), Margin = new Thickness(0, 0, 0, 4), BorderThickness = new Thickness(1),
                    Cursor = Cursors.Hand, Child = row };
                var el = new OptEl { Facet = f.Id, Value = o.V, El = border };
                void Paint(bool on)
                {
                    border.Background = on ? B("HnSel") : B("HnPanel");
                    border.BorderBrush = on ? B("HnSelEdge") : B("HnEdge2");
                    t1.Foreground = on ? B("HnSelInk") : B("HnInk");
                    ct.Foreground = on ? B("HnSelInk") : B("HnInk3");
                }
                el.Paint = Paint; Paint(false);
                var opt = o;
                border.MouseLeftButtonUp += (a, b) => Tick(f, opt.V);
                _optEls.Add(el); stack.Children.Add(border);
            }
            return stack;
        }
        UIElement MonthsBody(FacetDef f)
        {
            var stack = new StackPanel();
            // Month cells sit in rows of twelve, one cell per option in the facet's order.
            var months = new UniformGrid { Columns = 12, Margin = new Thickness(0, 0, 0, 5) };
            foreach (var o in f.Opts)
            {
                var tb = new TextBlock { Text = o.L, FontSize = 10, TextAlignment = TextAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
                var cell = new Border { Height = 22, Margin = new Thickness(0, 0, 2, 0), BorderThickness = new Thickness(1), Cursor = Cursors.Hand, Child = tb };
                var el = new OptEl { Facet = f.Id, Value = o.V, El = cell };
                void Paint(bool on)
                {
                    cell.Background = on ? B("HnSel") : B("HnPanel");
                    cell.BorderBrush = on ? B("HnSelEdge") : B("HnEdge2");
                    tb.Foreground = on ? B("HnSelInk") : B("HnInk2");
                }
                el.Paint = Paint; Paint(false);
                var opt = o;
                cell.MouseLeftButtonUp += (a, b) => Tick(f, opt.V);
                _optEls.Add(el); months.Children.Add(cell);
            }
            stack.Children.Add(months);
            var shortcuts = new WrapPanel();
            // SeasonNames and SeasonMonths are read as parallel arrays, so the season at index si
            // adds the months listed at the same index.
            for (int si = 0; si < SeasonNames.Length; si++)
            {
                int[] sm = SeasonMonths[si];
                var tb = new TextBlock { Text = SeasonNames[si], FontSize = 10.5, Foreground = B("HnInk2") };
                var cell = new Border { Padding = new Thickness(6, 2, 6, 2), Margin = new Thickness(0, 0, 4, 4), BorderThickness = new Thickness(1),
                    Background = B("HnPanel"), BorderBrush = B("HnEdge2"), Cursor = Cursors.Hand, Child = tb };
                // A season shortcut only adds month numbers as strings such as "6" and never
                // removes any; these cells are not in _optEls and have no Paint, so they never
                // show a picked state, and a month cell lights up only if its option value matches
                // the added string.
                cell.MouseLeftButtonUp += (a, b) => { var set = Sel(f.Id); foreach (int m in sm) set.Add(m.ToString()); Refresh(false); };
                shortcuts.Children.Add(cell);
            }
            stack.Children.Add(shortcuts);
            return stack;
        }

        // ==================================================================== paint
        /// <summary>Repaint every drawer from the picks.</summary>
        void SyncFacets()
        {
            foreach (var el in _optEls)
            {
                // Elements fall into three kinds by Facet prefix: "wheel:" (six characters,
                // stripped to find the wheel facet), "fam:" (four characters) and plain facet ids.
                if (el.Facet.StartsWith("wheel:"))
                {
                    var w = _facets.FirstOrDefault(x => x.Id == el.Facet.Substring(6));
                    FacetDef f = w == null ? null : TargetDef(w);
                    // A wheel element is lit when its value is in the set of whichever facet
                    // TargetDef currently returns for that wheel.
                    el.Paint(f != null && Sel(f.Id).Contains(el.Value));
                }
                else if (el.Facet.StartsWith("fam:"))
                {
                    string fid = el.Facet.Substring(4);
                    var fa = _facets.FirstOrDefault(x => x.Id == fid);
                    var set = Sel(fid);
                    // A family tile is lit as soon as any one of its member values is picked, so a
                    // partly picked family also shows as on.
                    el.Paint(fa != null && FamilyMembers(fa, el.Value).Any(m => set.Contains(m.V)));
                }
                else el.Paint(Sel(el.Facet).Contains(el.Value));
            }
            // The chip row's chips are not registered in _optEls, so the row is rebuilt here
            // instead of repainted.
            FillFamLine();
            foreach (var el in _wheelTargetEls)
            {
                // The Facet string loses its first seven characters to give the wheel facet id;
                // the element is lit when its Value names the current target, ignoring case.
                var d = _facets.FirstOrDefault(x => x.Id == el.Facet.Substring(7));
                FacetDef f = d == null ? null : TargetDef(d);
                el.Paint(f != null && string.Equals(f.Id, el.Value, StringComparison.OrdinalIgnoreCase));
            }
            foreach (var f in _facets)
            {
                int n = 0;
                // Header counts: a group sums its sub-facets' picks, a wheel sums the picks of
                // every target, other facets use their own set; zero shows as blank.
                if (f.Kind == FacetKind.Group) foreach (var g in f.Groups) n += Sel(g.Id).Count;
                else if (f.Kind == FacetKind.Wheel) foreach (string t in f.Targets) n += Sel(t).Count;
                else n = Sel(f.Id).Count;
                if (_headCounts.TryGetValue(f.Id, out var tb)) tb.Text = n > 0 ? n.ToString() : "";
                if (f.Kind == FacetKind.Wheel && _wheelLists.TryGetValue(f.Id, out var tl))
                {
                    // The wheel summary line lists only the picks of the current target.
                    var d = TargetDef(f); var set = Sel(d.Id);
                    tl.Text = set.Count > 0 ? string.Join(", ", set.ToArray()) : "click a colour — any of them";
                }
            }
        }

        // ==================================================================== the record
        void BuildActive()
        {
            ActiveHost.Children.Clear();
            int n = 0;
            // A missing search box counts as an empty search; the text is trimmed, so spaces alone
            // add no chip.
            string q = SearchBox == null ? "" : (SearchBox.Text ?? "").Trim();
            /* The search is part of the narrowed set, named here like the rest; the cross removes it. */
            if (q.Length > 0) { ActiveHost.Children.Add(ActiveChip("“" + q + "”", () => SearchBox.Text = "")); n++; }
            foreach (var f in _tests)
            {
                // Only facets in _tests are listed, and those with no set or an empty set are
                // skipped.
                if (!_sel.TryGetValue(f.Id, out var set) || set.Count == 0) continue;
                if (f.Kind == FacetKind.Months)
                {
                    // Months become one chip: entries that fail to parse or are not above zero are
                    // dropped and the rest sorted numerically, e.g. {"12", "3", "x"} reads "3,
                    // 12"; its cross clears the whole month set.
                    var mm = set.Select(s => { return int.TryParse(s, out var v) ? v : 0; }).Where(v => v > 0).OrderBy(v => v).ToList();
                    ActiveHost.Children.Add(ActiveChip(f.Prefix + string.Join(", ", mm.Select(v => v.ToString()).ToArray()),
                        () => { Sel(f.Id).Clear(); Refresh(false); }));
                    n++;
                }
                else foreach (string v in set.ToList())
                {
                    var o = f.Opts.FirstOrDefault(x => string.Equals(x.V, v, StringComparison.OrdinalIgnoreCase));
                    string lab = f.Prefix + (o == null ? v : o.L);
                    string val = v;
                    ActiveHost.Children.Add(ActiveChip(lab, () => { Sel(f.Id).Remove(val); Refresh(false); }));
                    n++;
                }
            }
            // With nothing listed, the hint text depends on IsFurn and the noun from NounSingular.
            if (n == 0)
                ActiveHost.Children.Add(new TextBlock { Text = IsFurn() ? "Pick a Shelf, or search every " + NounSingular() : "no filters — every " + NounSingular() + " on the shelf",
                    FontSize = 10.5, Foreground = B("HnInkOff"), VerticalAlignment = VerticalAlignment.Center });
            else
            {
                var clear = new TextBlock { Text = "clear all", FontSize = 10.5, Foreground = B("HnSelEdge"), Cursor = Cursors.Hand,
                    Margin = new Thickness(4, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, TextDecorations = TextDecorations.Underline };
                // Clear all empties every facet set, drops the held family and the search text,
                // then calls Refresh(false) and BuildActs.
                clear.MouseLeftButtonUp += (a, b) => { _sel.Clear(); _fam = null; SearchBox.Text = ""; Refresh(false); BuildActs(); };
                ActiveHost.Children.Add(clear);
            }
        }
        Border ActiveChip(string label, Action remove)
        {
            var lab = new StackPanel { Orientation = Orientation.Horizontal };
            lab.Children.Add(new TextBlock { Text = label, FontSize = 10.5, Foreground = B("HnSelInk"), VerticalAlignment = VerticalAlignment.Center });
            lab.Children.Add(new TextBlock { Text = "✕", FontSize = 9, Foreground = B("HnSelInk"), Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
            var b = new Border { Padding = new Thickness(7, 2, 6, 2), Margin = new Thickness(0, 0, 4, 2), Background = B("HnSel"), BorderBrush = B("HnSelEdge"),
                BorderThickness = new Thickness(1), Cursor = Cursors.Hand, Child = lab, ToolTip = "Remove this filter" };
            // A failing remove action is passed to Fault.Note instead of escaping the mouse
            // handler.
            b.MouseLeftButtonUp += (a, c) => { try { remove(); } catch (Exception ex) { Fault.Note("LibraryFinder — a filter was not removed", ex); } };
            return b;
        }

        // ==================================================================== building blocks
        static string Get(Dictionary<string, string> p, string key)
        { if (p == null || !p.TryGetValue(key, out string v) || v == null) return ""; return v.Trim(); }
        static List<string> Words(string v) => PlantFields.Split(v);
        /// <summary>
        /// Arr drops null and empty strings and removes duplicates ignoring case, keeping the first
        /// spelling seen.
        /// </summary>
        static string[] Arr(IEnumerable<string> xs) => xs.Where(x => !string.IsNullOrEmpty(x)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        static double? Num(string s)
        {
            if (string.IsNullOrEmpty(s)) return null;
            // Only the first number in the text is read, with a dot or comma as decimal mark, e.g.
            // "2,5 m" gives 2.5 and "10-15 cm" gives 10; text with no digits gives null.
            var m = Regex.Match(s, @"-?\d+(?:[.,]\d+)?");
            if (!m.Success) return null;
            return double.TryParse(m.Value.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out double v) ? (double?)v : null;
        }
        static Brush Hex(string hex)
        { try { var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)); b.Freeze(); return b; } catch { return Brushes.Gray; } }
        /// <summary>
        /// Cap1 upper-cases trimmed words of up to three characters entirely ("uk" gives "UK") and
        /// only the first letter of longer ones ("oak tree" gives "Oak tree"); null, empty or blank
        /// text gives "".
        /// </summary>
        static string Cap1(string s) => string.IsNullOrEmpty(s) ? "" : (s.Trim().Length <= 3 ? s.Trim().ToUpperInvariant() : char.ToUpperInvariant(s.Trim()[0]) + s.Trim().Substring(1));
        static string PictureIn(string folder, string name)
        {
            try
            {
                // The picture is looked for in the named folder under the photos home, with a file
                // name from Slug; .png, .jpg and .jpeg are tried in that order and the first
                // existing file wins, otherwise null.
                string dir = System.IO.Path.Combine(LibraryHome.Dir(LibraryHome.Kind.Photos), folder);
                if (!Directory.Exists(dir)) return null;
                string stem = Slug(name); if (stem.Length == 0) return null;
                foreach (string ext in new[] { ".png", ".jpg", ".jpeg" }) { string p = System.IO.Path.Combine(dir, stem + ext); if (File.Exists(p)) return p; }
            }
            catch (Exception ex) { Fault.Note("LibraryFinder — a logo was not found", ex); }
            return null;
        }
        static string Slug(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            string f = s.Normalize(NormalizationForm.FormD); var b = new StringBuilder();
            // FormD splits accents from their letters so dropping non-spacing marks keeps the base
            // letter; spaces and punctuation are dropped and all is lower-cased, e.g. "Érable
            // Rouge" gives "erablerouge".
            foreach (char c in f) if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark && char.IsLetterOrDigit(c)) b.Append(char.ToLowerInvariant(c));
            return b.ToString();
        }

        // ---------------------------------------------------------------- the options
        static FacetOpt O(string v, string l) => new FacetOpt { V = v, L = l };
        /// <summary>
        /// Ico uses the option value as its icon name as well.
        /// </summary>
        static FacetOpt Ico(string group, string v, string l) => new FacetOpt { V = v, L = l, IconGroup = group, IconName = v };
        /// <summary>
        /// Band stores lower and upper bounds with the option.
        /// </summary>
        static FacetOpt Band(string v, string l, double lo, double hi) => new FacetOpt { V = v, L = l, Lo = lo, Hi = hi };
        // ---------------------------------------------------------------- the drawers
        static FacetDef Chips(string id, string title, string prefix, params FacetOpt[] opts) =>
            new FacetDef { Id = id, Title = title, Prefix = prefix, Kind = FacetKind.Chips, Opts = opts.ToList() };
        static FacetDef Icons(string id, string title, string prefix, params FacetOpt[] opts) =>
            new FacetDef { Id = id, Title = title, Prefix = prefix, Kind = FacetKind.Icons, Opts = opts.ToList() };
        /// <summary>
        /// Range facets are marked Single and carry NumKey, the key their number is read from.
        /// </summary>
        static FacetDef Range(string id, string title, string prefix, string numKey, params FacetOpt[] opts) =>
            new FacetDef { Id = id, Title = title, Prefix = prefix, Kind = FacetKind.Range, Single = true, NumKey = numKey, Opts = opts.ToList() };
        /// <summary>
        /// A group facet holds sub-facets instead of options; SyncFacets sums the picks of each
        /// sub-facet for its header count.
        /// </summary>
        static FacetDef Group(string id, string title, params FacetDef[] groups) =>
            new FacetDef { Id = id, Title = title, Kind = FacetKind.Group, Groups = groups.ToList() };
    }
}
