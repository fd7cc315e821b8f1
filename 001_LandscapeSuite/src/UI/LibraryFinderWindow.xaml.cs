/*
 * Builds the left-hand facet panel of the Landscape-Finder. BuildFacets walks `_facets`, and Body
 * picks a builder by each facet's kind. The Category facet also passes through CatBody, and Fold
 * wraps each result under a header that folds open and shut. Every clickable option registers an
 * OptEl in `_optEls` with a Paint callback that redraws it as on or off. Clicks go to Tick, which
 * toggles the value in that facet's selection and calls Refresh(false). Wheel wedges instead tick
 * their value on whichever test TargetDef resolves at click time, and the wheel's target buttons
 * change `_wheelTarget` and call SyncFacets.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using LandscapeSuite.Data;
using WinForms = System.Windows.Forms;
using LandscapeSuite.Core;
using MessageBox = System.Windows.MessageBox;

namespace LandscapeSuite.UI
{
    /// <summary>
    /// Landscape-Finder. Facets on the left narrow a live list on the right.
    /// </summary>
    public partial class LibraryFinderWindow : Window
    {
        private string _fam; private WrapPanel _famLine; private FacetDef _famFacet;
        // A size's facet is "sz:" plus the size grouping's id, so the wheel knows this is not a test.
        internal const string SizeFacetPrefix = "sz:";
        private string _shelfKey;
        private Dictionary<string, Dictionary<string, string>> _siteRows;
        private List<Category> _cats;
        private readonly string _rootId;
        private int _sort;
        private string _said;
        /// <summary>
        /// `_wheelTarget` holds the test id a wheel is showing; when it is null, or is not one of a
        /// wheel's targets, TargetDef falls back to that wheel's first target.
        /// </summary>
        private bool _adding; private string _renaming; private string _wheelTarget;
        private Dictionary<string, List<LightVariant>> _vars;
        private Dictionary<string, List<BlockSize>> _sizes;

        public Action<string> AddToLibraryRequested;
        public Action<List<string>> AddToProjectRequested;
        public Action<BlockDef> ShowCardRequested;
        public Action ShowProjectItemsRequested;
        public Action MergeRequested;

        // Tells the host that the category tree has changed.
        public Action CategoriesChanged;
        private const double TileW = 168, ShotH = 110;     // tile and shot sizes
        private const string CatFacet = "Category";               // the tree is a facet, not a bar
        internal const string SetsNote = "Sets are not designed yet; nothing can be added here";
        private System.Windows.Threading.DispatcherTimer _litTimer;
        private CardVM _litVm;
        private BlockDef _changeFrom;        // the block whose change has been asked for
        private Action<string> _onChange;    // where the chosen name is handed

        private void BuildFacets()
        {
            // The option builders add to these registries, so they are emptied before each
            // rebuild; otherwise elements from the previous build would stay registered beside the
            // new ones.
            FacetHost.Children.Clear(); _optEls.Clear(); _headCounts.Clear(); _wheelLists.Clear();
            _wheelTargetEls.Clear();
            foreach (var f in _facets)
            {
                var body = Body(f);
                // CatBody is handed the body even when Body returned null, so whether the Category
                // facet appears at all is decided by CatBody's result.
                if (f.Id == CatFacet) body = CatBody(body);
                // A facet whose body comes back null gets no header either, so a facet with
                // nothing to offer vanishes from the panel.
                if (body != null) FacetHost.Children.Add(Fold(f, body));
            }
        }

        private UIElement Fold(FacetDef f, UIElement body)
        {
            // A fold state the user set earlier is kept in `_open` and wins over the facet's own
            // default; only a facet never toggled uses f.Open.
            bool open = !_open.TryGetValue(f.Id, out var o) ? f.Open : o;
            var arrow = new TextBlock { Text = open ? "▾" : "▸", Width = 10, Foreground = B("HnInk3"), FontSize = 10.5 };
            var title = new TextBlock { Text = TitleCase.Of(f.Title), FontSize = 10.5, FontWeight = FontWeights.SemiBold, Foreground = B("HnInk2"),
                Margin = new Thickness(4, 0, 0, 0) };
            var count = new TextBlock { FontSize = 10.5, Foreground = B("HnSelEdge"),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
            // The count text starts empty here and is kept under the facet id in `_headCounts`,
            // which BuildFacets clears on every rebuild.
            _headCounts[f.Id] = count;
            var headRow = new DockPanel { LastChildFill = true };
            // The count is docked right and added first so it claims the right edge before the
            // arrow docks left and the title, as last child, fills what remains.
            DockPanel.SetDock(count, Dock.Right); headRow.Children.Add(count);
            headRow.Children.Add(arrow); headRow.Children.Add(title);
            var head = new Border { Padding = new Thickness(10, 7, 10, 7), Cursor = Cursors.Hand, Background = Clear, Child = headRow };
            UIElement shown = body;
            if (!string.IsNullOrEmpty(f.Hint))
                shown = new StackPanel { Children = { body, new TextBlock
                    { Text = f.Hint, FontSize = 10, Foreground = B("HnInk3"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 5, 0, 0) } } };
            var inner = new Border { Padding = new Thickness(10, 2, 10, 9), Child = shown, Visibility = open ? Visibility.Visible : Visibility.Collapsed };
            head.MouseLeftButtonUp += (_, __) =>
            {
                bool now = inner.Visibility != Visibility.Visible;
                inner.Visibility = now ? Visibility.Visible : Visibility.Collapsed; arrow.Text = now ? "▾" : "▸";
                // The choice is written back to `_open` so the next BuildFacets reopens or refolds
                // this facet the same way.
                _open[f.Id] = now;
            };
            head.MouseEnter += (_, __) => head.Background = B("HnHeader");
            head.MouseLeave += (_, __) => head.Background = Clear;
            var g = new StackPanel();
            g.Children.Add(head); g.Children.Add(inner);
            return new Border { BorderBrush = B("HnEdge"), BorderThickness = new Thickness(0, 0, 0, 1), Child = g };
        }

        private UIElement Body(FacetDef f)
        {
            switch (f.Kind)
            {
                // List, Tree and Range facets all fall through to the chip builder; a kind with no
                // case here yields null and BuildFacets drops the facet.
                case FacetKind.Chips:   return ChipsBody(f);
                case FacetKind.List:
                case FacetKind.Tree:    return ChipsBody(f);
                case FacetKind.Range:   return ChipsBody(f);
                case FacetKind.Icons:   return IconsBody(f);
                case FacetKind.Wheel:   return WheelBody(f);
                case FacetKind.Group:   return GroupBody(f);
                case FacetKind.CatGroups: return CatGroupsBody(f);
                case FacetKind.Sources: return SourcesBody(f);
                case FacetKind.Months:  return MonthsBody(f);
            }
            return null;
        }

        /// <summary>
        /// Only counted facets hide zero-count options, and ShowEmpty turns that off; an uncounted
        /// facet offers every option whatever its count.
        /// </summary>
        private static IEnumerable<FacetOpt> Offered(FacetDef f)
            => f.Counted && !f.ShowEmpty ? f.Opts.Where(o => o.Count > 0) : f.Opts;

        // A facet made of several titled groups, each shown as icons or chips.
        private UIElement GroupBody(FacetDef f)
        {
            // Each group is built as icons or chips by its own kind. A group with nothing to offer
            // is skipped together with its title, and only titles after the first get a 6-pixel
            // top gap. If no group yields a body the method returns null, so the whole facet is
            // dropped.
            var panel = new StackPanel();
            foreach (var g in f.Groups)
            {
                var body = g.Kind == FacetKind.Icons ? IconsBody(g) : ChipsBody(g);
                if (body == null) continue;
                panel.Children.Add(new TextBlock { Text = g.Title, FontSize = 10, Foreground = B("HnInk3"),
                    Margin = new Thickness(0, panel.Children.Count == 0 ? 0 : 6, 0, 3) });
                panel.Children.Add(body);
            }
            return panel.Children.Count == 0 ? null : panel;
        }

        private UIElement ChipsBody(FacetDef f, IEnumerable<FacetOpt> only = null)
        {
            // Passing `only` replaces the Offered filter entirely; an empty option list returns
            // null so the caller can leave the facet out.
            var opts = (only ?? Offered(f)).ToList();
            if (opts.Count == 0) return null;
            var wrap = new WrapPanel();
            foreach (var o in opts) wrap.Children.Add(Chip(f, o));
            return wrap;
        }

        private Border Chip(FacetDef f, FacetOpt o)
        {
            var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            // A colour swatch dot appears only when the option carries a hex colour.
            if (!string.IsNullOrEmpty(o.Hex))
                row.Children.Add(new System.Windows.Shapes.Ellipse { Width = 9, Height = 9, Fill = Hex(o.Hex),
                    Stroke = Hex("#111111"), StrokeThickness = 1, Margin = new Thickness(0, 0, 4, 0),
                    VerticalAlignment = System.Windows.VerticalAlignment.Center });
            var label = new TextBlock { Text = o.L, FontSize = 10.5, VerticalAlignment = System.Windows.VerticalAlignment.Center };
            row.Children.Add(label);
            TextBlock count = null;
            if (f.Counted)
            {
                count = new TextBlock { Text = o.Count.ToString(), FontSize = 9.5, Margin = new Thickness(4, 0, 0, 0),
                    VerticalAlignment = System.Windows.VerticalAlignment.Center };
                row.Children.Add(count);
            }
            var chip = new Border { Padding = new Thickness(6, 2, 6, 2), Margin = new Thickness(0, 0, 4, 4),
                BorderThickness = new Thickness(1), Cursor = Cursors.Hand, Child = row,
                ToolTip = string.IsNullOrEmpty(o.Tip) ? null : o.Tip };
            // The Paint closure holds the chip, its label and the optional count, so later
            // selection syncs can recolour exactly this chip without rebuilding it.
            var ch = new OptEl { Facet = f.Id, Value = o.V, El = chip,
                Paint = on =>
                {
                    chip.Background = on ? B("HnSel") : B("HnPanel");
                    chip.BorderBrush = on ? B("HnSelEdge") : B("HnEdge2");
                    label.Foreground = on ? B("HnSelInk") : B("HnInk2");
                    if (count != null) count.Foreground = on ? B("HnSelInk") : B("HnInk3");
                } };
            // Every chip is drawn unselected at build time; the current selection is not consulted
            // here.
            ch.Paint(false);
            chip.MouseLeftButtonUp += (_, __) => Tick(f, o.V);
            _optEls.Add(ch);
            return chip;
        }

        private void Tick(FacetDef f, string v)
        {
            var s = Sel(f.Id);
            // Clicking a selected value removes it. Clicking a new value adds it, and on a Single
            // facet the set is cleared first, so at most one value stays. For example, a Single
            // facet holding {a} becomes {b} when b is clicked, then {} when b is clicked again.
            if (s.Contains(v)) s.Remove(v); else { if (f.Single) s.Clear(); s.Add(v); }
            Refresh(false);
        }

        // An icon tile: a glyph over a small label.
        private UIElement IconsBody(FacetDef f)
        {
            // Uses the same Offered filter and null-on-empty rule as ChipsBody.
            var opts = Offered(f).ToList();
            if (opts.Count == 0) return null;
            var wrap = new WrapPanel();
            foreach (var o in opts) wrap.Children.Add(IconTile(f, o));
            return wrap;
        }

        private Border IconTile(FacetDef f, FacetOpt o)
        {
            // The icon source is picked by precedence: a logo image, then a plant icon named by
            // group and name, then glyph path data. An option with a logo takes the logo branch
            // even if it yields no image, and the later sources are not tried.
            bool logo = !string.IsNullOrEmpty(o.Logo);
            bool word = string.Equals(f.Id, "Brand", StringComparison.OrdinalIgnoreCase);    // the Brand filter's tiles carry a word
            var face = new StackPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
            UIElement icon = null;
            if (logo)
            {
                try
                {
                    var logoSrc = Core.ImageCache.Get(o.Logo, 160);      // capped: only this small tile wants it
                    // If the cache returns something that is not an ImageSource, icon stays null
                    // and the fallbacks below apply.
                    if (logoSrc is ImageSource logoImg)
                    {
                        var img = new Image { Source = logoImg, Height = 20, MaxWidth = 66,
                            Stretch = Stretch.Uniform, Margin = new Thickness(0, 2, 0, 2) };
                        RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.HighQuality);
                        icon = img;
                    }
                }
                catch (Exception ex) { Fault.Note("LibraryFinder — a logo did not decode", ex); }
            }
            else if (!string.IsNullOrEmpty(o.IconGroup) && !string.IsNullOrEmpty(o.IconName))
            {
                var bmp = PlantIcons.Get(o.IconGroup, o.IconName);
                if (bmp != null)
                {
                    var img = new Image { Source = bmp, Height = 26, Stretch = Stretch.Uniform };
                    RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.HighQuality);
                    icon = img;
                }
            }
            else if (!string.IsNullOrEmpty(o.Glyph))
            {
                try
                {
                    icon = new System.Windows.Shapes.Path
                    {
                        Data = Geometry.Parse(o.Glyph), Stroke = B("HnInk2"), StrokeThickness = 1.4,
                        StrokeLineJoin = PenLineJoin.Round, StrokeStartLineCap = PenLineCap.Round,
                        StrokeEndLineCap = PenLineCap.Round, Width = 24, Height = 24,
                        Stretch = Stretch.Uniform
                    };
                }
                catch (Exception ex) { Fault.Note("LibraryFinder — a glyph did not parse", ex); }
            }
            // A Brand tile with no usable image shows its own label as a word instead.
            if (icon == null && word)
                icon = new TextBlock { Text = o.L, FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = B("HnInk"),
                    Height = 24, TextAlignment = TextAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis,
                    MaxWidth = 72, VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(0, 2, 0, 0) };
            if (icon == null) icon = new Border { Height = word ? 24 : 26, Width = 26 };     // no image: the shape is held open
            face.Children.Add(icon);
            // Brand tiles append the count with two spaces whenever the facet is counted, even
            // when it is 0. Other tiles are rewritten below to add a count only when it is above
            // zero, so "Oak" with count 3 reads "Oak 3" and with count 0 just "Oak".
            var label = new TextBlock { Text = word ? o.L + (f.Counted ? "  " + o.Count : "") : o.L, FontSize = 9.5, TextAlignment = TextAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = word ? 74 : 64, Margin = new Thickness(0, 2, 0, 0),
                TextWrapping = TextWrapping.NoWrap };
            if (!word && f.Counted && o.Count > 0) label.Text = o.L + " " + o.Count;
            face.Children.Add(label);
            // Brand tiles get a fixed 80 by 52 box; other tiles are 66 wide with height left
            // automatic.
            var tile = new Border { Width = word ? 80 : 66, Height = word ? 52 : double.NaN,
                Padding = new Thickness(2, 4, 2, 3), Margin = new Thickness(0, 0, 4, 4),
                BorderThickness = new Thickness(1), Cursor = Cursors.Hand, Child = face,
                ToolTip = o.L + (f.Counted ? "  ·  " + o.Count : "") };
            // This is non-null only when the glyph branch built the icon; only such tiles have
            // their stroke recoloured when selected.
            var path = icon as System.Windows.Shapes.Path;
            var el = new OptEl { Facet = f.Id, Value = o.V, El = tile,
                Paint = on =>
                {
                    tile.Background = on ? B("HnSel") : (logo ? B("HnPanel") : B("HnPanel"));
                    tile.BorderBrush = on ? B("HnSelEdge") : B("HnEdge2");
                    label.Foreground = on ? B("HnSelInk") : B("HnInk2");
                    if (path != null) path.Stroke = on ? B("HnSelInk") : B("HnInk2");
                } };
            el.Paint(false);
            tile.MouseLeftButtonUp += (_, __) => Tick(f, o.V);
            _optEls.Add(el); return tile;
        }

        // A wheel: the facet's options as pie wedges around a centre word; a wedge ticks its
        // value on the test the wheel is currently showing.
        private UIElement WheelBody(FacetDef f)
        {
            var wrap = new DockPanel { LastChildFill = true };
            var dial = new Canvas { Width = 150, Height = 150 };
            // Wedges come from all of f.Opts rather than Offered, so zero-count options still get
            // a slice.
            int n = f.Opts.Count;
            for (int i = 0; i < n; i++)
            {
                var o = f.Opts[i];
                // Wedge i spans i/n to (i+1)/n of a full turn, shifted back a quarter turn so the
                // first wedge starts at the top. With screen y pointing down it runs clockwise:
                // with n = 4, wedge 0 spans from top to right, -90° to 0°.
                double a0 = (double)i / n * 2 * Math.PI - Math.PI / 2, a1 = (double)(i + 1) / n * 2 * Math.PI - Math.PI / 2;
                // Each wedge is a ring segment about (75,75) on the 150-pixel canvas: an outer arc
                // at radius 70, a line inward, and an inner arc back at radius 36.
                var A = new System.Windows.Point(75 + 70 * Math.Cos(a0), 75 + 70 * Math.Sin(a0));
                var B = new System.Windows.Point(75 + 70 * Math.Cos(a1), 75 + 70 * Math.Sin(a1));
                var Bi = new System.Windows.Point(75 + 36 * Math.Cos(a1), 75 + 36 * Math.Sin(a1));
                var Ai = new System.Windows.Point(75 + 36 * Math.Cos(a0), 75 + 36 * Math.Sin(a0));
                var fig = new PathFigure { StartPoint = A, IsClosed = true };
                fig.Segments.Add(new ArcSegment(B, new System.Windows.Size(70, 70), 0, false, SweepDirection.Clockwise, true));
                fig.Segments.Add(new LineSegment(Bi, true));
                fig.Segments.Add(new ArcSegment(Ai, new System.Windows.Size(36, 36), 0, false, SweepDirection.Counterclockwise, true));
                var geo = new PathGeometry();
                geo.Figures.Add(fig);
                var seg = new System.Windows.Shapes.Path { Data = geo, Fill = Hex(o.Hex), Stroke = Hex("#1a1a1a"), StrokeThickness = 1,
                    Cursor = Cursors.Hand, ToolTip = o.L };
                dial.Children.Add(seg);
                var opt = o;
                // TargetDef runs at click time, not build time, so a click always ticks the test
                // currently chosen for the wheel, not the wheel facet itself.
                seg.MouseLeftButtonUp += (_, __) => Tick(TargetDef(f), opt.V);
                // The "wheel:" prefix keeps these wedge entries apart from any option entries
                // registered under the plain facet id in `_optEls`.
                var el = new OptEl { Facet = "wheel:" + f.Id, Value = o.V, El = seg,
                    Paint = on => { seg.Stroke = on ? Brushes.White : Hex("#1a1a1a"); seg.StrokeThickness = on ? 2.5 : 1;
                        // A selected wedge is raised so its thicker white outline is not covered
                        // by the strokes of neighbouring wedges.
                        Panel.SetZIndex(seg, on ? 1 : 0); } };
                _optEls.Add(el);
            }
            // The centre word defaults to "colour". Placed at left 45 with width 60, it is centred
            // on x = 75, inside the ring's 36-pixel hole.
            var centre = new TextBlock { Text = f.Centre ?? "colour", FontSize = 9.5, Foreground = B("HnInk3"), TextAlignment = TextAlignment.Center,
                Width = 60, TextWrapping = TextWrapping.Wrap };
            Canvas.SetLeft(centre, 45); Canvas.SetTop(centre, 63);
            dial.Children.Add(centre);
            wrap.Children.Add(dial);
            DockPanel.SetDock(dial, System.Windows.Controls.Dock.Left);
            var side = new StackPanel { Margin = new Thickness(8, 6, 0, 0) };
            // With several targets, a button for each picks what the wheel is showing.
            if (f.Targets.Length > 1)
                for (int i = 0; i < f.Targets.Length; i++)
                {
                    // A per-iteration copy of the index for the click handler; the loop variable
                    // itself would equal Targets.Length by the time any button is clicked.
                    int ii = i;
                    var name = new TextBlock { Text = f.TargetLabels[i], FontSize = 10.5 };
                    var sel = new Border { Padding = new Thickness(6, 2, 6, 2), Margin = new Thickness(0, 0, 0, 3),
                        BorderThickness = new Thickness(1), Cursor = Cursors.Hand, Child = name };
                    var ch = new OptEl { Facet = "target:" + f.Id, Value = f.Targets[i], El = sel,
                        Paint = on => { sel.Background = on ? B("HnSel") : B("HnPanel"); sel.BorderBrush = on ? B("HnSelEdge") : B("HnEdge2");
                            name.Foreground = on ? B("HnSelInk") : B("HnInk2"); } };
                    // Choosing a target only updates `_wheelTarget` and resyncs the existing
                    // elements; the panel is not rebuilt.
                    sel.MouseLeftButtonUp += (_, __) => { _wheelTarget = f.Targets[ii]; SyncFacets(); };
                    // Target buttons are registered in `_wheelTargetEls`, not `_optEls`.
                    _wheelTargetEls.Add(ch);
                    side.Children.Add(sel);
                }
            var list = new TextBlock { FontSize = 10.5, Foreground = B("HnInk3"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) };
            // The text under the buttons starts empty and is registered in `_wheelLists` by the
            // wheel's facet id.
            _wheelLists[f.Id] = list;
            side.Children.Add(list);
            wrap.Children.Add(side);
            return wrap;
        }

        // The test a wheel is currently showing, from the model's own tests.
        private FacetDef TargetDef(FacetDef wheel)
        {
            // `_wheelTarget` is shared, so it is used only if it is one of this wheel's own
            // targets (an exact, case-sensitive match); otherwise the first target is used, which
            // requires Targets to be non-empty.
            var id = _wheelTarget != null && System.Array.IndexOf(wheel.Targets, _wheelTarget) >= 0 ? _wheelTarget : wheel.Targets[0];
            // The test is looked up in `_tests` ignoring case; when none matches, a bare Chips
            // definition with that id is made so Tick still has a facet to toggle on.
            return _tests.FirstOrDefault(x => string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase))
                ?? new FacetDef { Id = id, Kind = FacetKind.Chips };
        }

        // The options of one family, without the empty ones unless the facet shows them.
        private List<FacetOpt> FamilyMembers(FacetDef f, string fam)
            => f.Opts.Where(o => o.Sub == fam && (o.Count > 0 || f.ShowEmpty)).ToList();
    }
}
