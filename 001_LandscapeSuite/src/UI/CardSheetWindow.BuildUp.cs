/*
 * Builds the build-up parts of the block's card in WPF. It reads the block's or variant's
 * build-ups from Db, shows a hard piece's first layer as the block's own material taken from the
 * Slot 2 hatch, and saves edits back as the first build-up. It also adds the read-only reference
 * panes (Build-Up, Lets Water Through, Laid On, Sizes, Planting) to RefBody. The rows only preview
 * the build-ups: editing goes through OpenBuildUp, which opens BuildUpWindow and then rebuilds the
 * panes with BuildRefBody. Read failures are logged with Fault.Note and fall back to empty lists,
 * so a pane still appears.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using LandscapeSuite.Core;
using LandscapeSuite.Data;
using Lay = LandscapeSuite.Core.Lay;

namespace LandscapeSuite.UI
{
    /// <summary>
    /// The block's card, or one variant of it.  Opened at the block, it is the component
    /// card: the block's sizes, the planting, and the build-ups.  Opened at a variant, it
    /// is that variant, with its own properties revealed.
    /// </summary>
    public partial class CardSheetWindow : Window
    {
        /// <summary>A row with an optional thumbnail, a title (amber when it warns), an
        /// optional line under it, and up to two small buttons on the right.</summary>
        private Border DrawRow(string thumbPath, string title, bool titleAmber, string sub,
            string act1, Action do1, string act2, Action do2)
        {
            // With LastChildFill, the left-docked thumbnail and the right-docked buttons must be
            // added before the text stack, which is added last so it takes the remaining width and
            // wraps in it.
            var dock = new DockPanel { LastChildFill = true };
            // No frame is built when the path is empty or the file is absent, so the title starts
            // at the row's left edge.
            if (!string.IsNullOrEmpty(thumbPath) && File.Exists(thumbPath))
            {
                var frame = new Border { Width = 44, Height = 44,
                    Background = new SolidColorBrush(Color.FromRgb(0x1B, 0x1E, 0x1C)),
                    BorderBrush = B("HnEdge"), BorderThickness = new Thickness(1),
                    Margin = new Thickness(0, 0, 10, 0) };
                try
                {
                    // A thumbnail that does not load leaves the row without one.
                    var img = ImageCache.Get(thumbPath, 96);
                    // The frame exists already, but it joins the row only when an image came back,
                    // so a null result leaves no empty box.
                    if (img != null)
                    {
                        frame.Child = new Image { Source = img, Stretch = Stretch.Uniform, Margin = new Thickness(3) };
                        DockPanel.SetDock(frame, Dock.Left);
                        dock.Children.Add(frame);
                    }
                }
                catch { }
            }
            // The second button is only looked at when a first one is given, so a lone act2 shows
            // nothing.
            if (act1 != null)
            {
                var acts = new StackPanel { Orientation = Orientation.Horizontal,
                    VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) };
                acts.Children.Add(Hn.BtnSmall(this, act1, do1));
                if (act2 != null)
                {
                    var second = Hn.BtnSmall(this, act2, do2);
                    second.Margin = new Thickness(4, 0, 0, 0);
                    acts.Children.Add(second);
                }
                DockPanel.SetDock(acts, Dock.Right);
                dock.Children.Add(acts);
            }
            var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            text.Children.Add(new TextBlock { Text = title, FontSize = 12.5,
                Foreground = titleAmber ? B("HnAmber") : B("HnInk"), TextWrapping = TextWrapping.Wrap });
            if (!string.IsNullOrEmpty(sub))
                text.Children.Add(new TextBlock { Text = sub, FontSize = 10.5, Foreground = B("HnInk3"),
                    TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) });
            dock.Children.Add(text);
            // A border on the bottom edge only gives stacked rows a single dividing line between
            // them.
            return new Border { Background = B("HnSunken"), BorderBrush = B("HnRowLine"),
                BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(8, 7, 8, 7), Child = dock };
        }

        // ── A piece's build-up: showing the build-ups — their materials and numbers —
        //    on the card, and saving them to the variant.

        /// <summary>The library's hatch symbol for a pattern name.</summary>
        private CategorySymbol FindHatch(string pattern)
        {
            // A null or empty pattern returns null without scanning. Otherwise null symbols are
            // skipped, names are compared case-insensitively, and the first match wins.
            if (string.IsNullOrEmpty(pattern)) return null;
            foreach (var s in HatchLibrary())
                if (s != null && string.Equals(s.HatchPattern, pattern, StringComparison.OrdinalIgnoreCase)) return s;
            return null;
        }

        /// <summary>
        /// Gets the layers of the card's first build-up for this block and variant (a null variant
        /// key reads as ""). It returns an empty list when there are none or the read fails.
        /// </summary>
        private List<BuildUpLayer> Layers()
        {
            List<BuildUpLayer> layers;
            try
            {
                var bus = Db.GetVariantBuildUps(_def.Id, _variantKey ?? "");
                // Only the first build-up is used; any further build-ups are ignored here.
                layers = bus.Count == 0 ? new List<BuildUpLayer>() : bus[0].Layers;
            }
            catch (Exception ex) { Fault.Note("CardSheetWindow — the build-up could not be read", ex); layers = new List<BuildUpLayer>(); }
            // After the material rewrite, a layer whose key matches the opened band takes
            // _bandScale and has Shapes reset to 0. Keys are name and thickness, e.g.
            // "Granite|60.5" or "Granite|40". Layer 0 of a hard piece now carries the block's
            // name, so it is matched under that name.
            layers = WithMaterialLayer(layers);
            // A band opened at its own scale keeps that scale.
            if (!string.IsNullOrEmpty(_bandKey) && _bandScale > 0)
                foreach (var l in layers)
                    if (l != null && LayerKey(l) == _bandKey) { l.Scale = _bandScale; l.Shapes = 0; }
            // The list and layer objects are the ones just changed, not copies.
            return layers;
        }

        /// <summary>The identity a build-up layer is matched by — its name and thickness.</summary>
        private static string LayerKey(BuildUpLayer l)
            => l.Name + "|" + l.ThicknessMm.ToString("0.###", CultureInfo.InvariantCulture);

        /// <summary>A hard piece's first layer shown as its material: the block's own name and
        /// the Slot 2 hatch at its scale.  A soft cover, a raw block or an empty build-up comes
        /// back as it is.</summary>
        private List<BuildUpLayer> WithMaterialLayer(List<BuildUpLayer> layers)
        {
            // A failure part-way is logged, and the list comes back with whatever changes were
            // already made to it.
            try
            {
                if (_soft || IsRaw) return layers;
                if (layers.Count == 0) return layers;   // a fresh card without a band comes back EMPTY
                // The layer object itself is changed, so anyone holding this list sees the
                // material form.
                var mat = layers[0];
                if (mat == null) return layers;
                mat.Kind = "band"; mat.IsItem = true;
                mat.Name = _def.Name;
                var slot2 = SlotOf(2);
                // With no Slot 2 symbol the pattern is cleared but the stored angle is kept.
                mat.Pattern = slot2 == null ? null : slot2.Pattern;
                mat.Angle = slot2 == null ? mat.Angle : slot2.Angle;
                // The scale changes only when Slot 2 has a positive scale; otherwise the stored
                // scale stays.
                if (slot2 != null && slot2.Scale > 0)
                {
                    double pm = 1;
                    try { pm = ThumbnailService.HatchRenderMmPerUnit(); } catch (Exception ex) { Fault.Note("CardSheetWindow — the mm-per-unit factor is 1", ex); }
                    // Example: Slot 2 scale 2 with a factor of 10 gives 20. A factor of zero or
                    // below, or one that throws, counts as 1 and gives 2.
                    mat.Scale = slot2.Scale * (pm > 0 ? pm : 1);
                }
            }
            catch (Exception ex) { Fault.Note("CardSheetWindow — layer 1 is shown as stored rather than as the material", ex); }
            return layers;
        }

        /// <summary>The block's own wearing course as a layer: the block's name, the Slot 2
        /// hatch, and a thickness read from the third figure of the size set's biggest size.</summary>
        private BuildUpLayer MaterialLayer()
        {
            // Thickness stays 0 when the key has no size-set id, the biggest size has fewer than
            // three figures, or the third figure does not parse.
            double thickness = 0;
            try
            {
                // Of the parts of the variant key, only the size-set id is used.
                CountEngine.SplitVariantKey(_variantKey, out string setId, out _, out _, out _);
                if (!string.IsNullOrEmpty(setId))
                {
                    var biggest = Lay.SizeSets.Biggest(setId);
                    // Example: "200×100×60" splits into 200, 100, 60, so the thickness is 60;
                    // "200x100" has only two parts and leaves 0. ×, x, X and * all separate.
                    var p = biggest.Split(new[] { '×', 'x', 'X', '*' }, StringSplitOptions.RemoveEmptyEntries);
                    if (p.Length >= 3)
                        double.TryParse(p[2].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out thickness);
                }
            }
            catch (Exception ex) { Fault.Note("CardSheetWindow — the material's thickness is not prefilled", ex); }
            // Unlike WithMaterialLayer, this layer is new and its Function is Finish. Without Slot
            // 2 its pattern and angle keep their defaults.
            var ly = new BuildUpLayer { Kind = "band", IsItem = true, Name = _def.Name,
                Function = "Finish", ThicknessMm = thickness };
            var slot2 = SlotOf(2);
            if (slot2 != null)
            {
                ly.Pattern = slot2.Pattern;
                ly.Angle = slot2.Angle;
                if (slot2.Scale > 0)
                {
                    double pm = 1;
                    try { pm = ThumbnailService.HatchRenderMmPerUnit(); } catch (Exception ex) { Fault.Note("CardSheetWindow — the mm-per-unit factor is 1", ex); }
                    // Same conversion as in WithMaterialLayer: the slot scale times the render
                    // mm-per-unit factor, with 1 used when the factor is not positive or cannot be
                    // read.
                    ly.Scale = slot2.Scale * (pm > 0 ? pm : 1);
                }
            }
            return ly;
        }
        /// <summary>
        /// A null layer is not a membrane; the kind is compared case-insensitively.
        /// </summary>
        private static bool IsMembrane(BuildUpLayer l) => l != null && string.Equals(l.Kind, "membrane", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Saves the list as the first build-up of this block and variant. The other build-ups are
        /// read back and stored unchanged.
        /// </summary>
        private void SaveLayers(List<BuildUpLayer> layers)
        {
            try
            {
                // Sort is renumbered 0, 1, 2… from list position, so the order on screen is the
                // order stored.
                for (int i = 0; i < layers.Count; i++) layers[i].Sort = i;
                // Card edits save the card's FIRST build-up.
                var bus = Db.GetVariantBuildUps(_def.Id, _variantKey ?? "");
                // Keeps the stored first build-up's name, or names a new one "On Grade" when none
                // exists yet.
                var b0 = new VariantBuildUp { Name = bus.Count > 0 ? bus[0].Name : "On Grade",
                    Layers = layers };
                // Replaces slot 0 when there is one; otherwise the list gets its first entry.
                if (bus.Count > 0) bus[0] = b0; else bus.Add(b0);
                Db.SaveVariantBuildUps(_def.Id, _variantKey ?? "", bus);
                // The owner's callback runs only after the save, and its failures are swallowed so
                // a completed save is not reported as "Could not save".
                if (_onChanged != null) { try { _onChanged(_variantKey); } catch { } }
            }
            catch (Exception ex)
            {
                Fault.Note("CardSheetWindow.SaveLayers — nothing was saved", ex);
                // The user is told and nothing is retried; the card keeps showing what it had.
                MessageBox.Show(this, "Could not save the build-up — " + ex.Message, "Build-up", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        // ── Reference-mode panes: build-up, sizes, planting ──────────────────────

        private void RefBuildUp()
        {
            // Only pieces under the Hardscape root get this pane.
            if (!RootIs("Hardscape")) return;   // soft covers have no build-up
            List<VariantBuildUp> bus;
            // A failed read becomes an empty list, so the group shows "none yet" in amber rather
            // than no pane at all.
            try { bus = Db.GetVariantBuildUps(_def.Id, _variantKey ?? ""); }
            catch (Exception ex) { Fault.Note("CardSheetWindow — the build-ups were not read", ex); bus = new List<VariantBuildUp>(); }
            var body = new StackPanel();
            // open: true makes this the clickable row that leads to the Build-Up window.
            body.Children.Add(BuildUpRow(bus, open: true, tip: null));
            // The Laid On row appears only when there is a choice, that is, with two or more
            // build-ups.
            if (bus.Count > 1) body.Children.Add(LaidOnRow(bus));
            // The header summary: none gives "none yet" in amber, one gives its name, three give
            // "3 build-ups".
            RefBody.Children.Add(Hn.Group(this, "Build-Up",
                bus.Count == 0 ? "none yet" : bus.Count == 1 ? bus[0].Name : bus.Count + " build-ups",
                bus.Count == 0 ? "amber" : null, body));
        }

        /// <summary>The Build-Up row — the first build-up's section beside each build-up's
        /// numbers, read-only; when open, clicking it (or Enter / Space) opens the Build-Up
        /// window, which is where the build-up is edited.</summary>
        internal Border BuildUpRow(List<VariantBuildUp> bus, bool open, string tip)
        {
            // Reused with open false for a row that only previews; then there is no link text, no
            // handlers and no default tooltip.
            var dock = new DockPanel { LastChildFill = true, MinHeight = 24 };
            var name = new TextBlock { Text = "Build-Up", Width = 124, FontSize = 11.5,
                Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
                Foreground = B("HnInk2") };
            DockPanel.SetDock(name, Dock.Left);
            dock.Children.Add(name);
            if (open)
            {
                // The link text reads "Build-Up…" when HardFrame is set, else "Edit Build-Up…".
                var go = new TextBlock { Text = (HardFrame ? "Build-Up…" : "Edit Build-Up…") + "  ›", FontSize = 11,
                    Foreground = B("HnInk3"), VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(6, 0, 8, 0) };
                DockPanel.SetDock(go, Dock.Right);
                dock.Children.Add(go);
            }
            // The row's own summary: the section as a swatch and, beside it, each build-up's
            // numbers.  The row only previews them; the window is where they are edited.
            var strip = new StackPanel { Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 3, 0, 3) };
            // Null and empty are both shown as "none yet", with no section drawn.
            if (bus == null || bus.Count == 0)
                strip.Children.Add(new TextBlock { Text = "none yet", FontSize = 11.5,
                    FontWeight = System.Windows.FontWeights.SemiBold, Foreground = B("HnInk3"),
                    VerticalAlignment = VerticalAlignment.Center });
            else
            {
                // Only the first build-up is drawn as a section, even when several exist.
                strip.Children.Add(BuildUpStrip(bus[0]));       // the section — the top run
                // The numbers beside it, one build-up per line, ellipsized.
                var lines = new StackPanel { VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(8, 0, 0, 0) };
                // Names prefix the lines only when there are two or more build-ups. A build-up
                // with empty Numbers reads "layer 1 only".
                foreach (var b in bus)
                    lines.Children.Add(new TextBlock { FontFamily = new FontFamily("Consolas"), FontSize = 11,
                        Foreground = B("HnInk"), TextTrimming = TextTrimming.CharacterEllipsis,
                        Text = (bus.Count > 1 ? b.Name + "  " : "")
                            + (string.IsNullOrEmpty(b.Numbers) ? "layer 1 only" : b.Numbers) });
                strip.Children.Add(lines);
            }
            dock.Children.Add(strip);
            var row = new Border { Child = dock, BorderBrush = B("HnRowLine"),
                BorderThickness = new Thickness(0, 0, 0, 1), Background = Brushes.Transparent,
                ToolTip = tip ?? (open ? "Opens the Build-Up window: the section, the layers, up to three named build-ups" : null) };
            if (open)
            {
                row.Cursor = Cursors.Hand;
                // Focusable lets the row receive KeyDown; FocusVisualStyle null removes the dotted
                // focus rectangle.
                row.Focusable = true;
                row.FocusVisualStyle = null;
                // Handled stops the click from also reaching the containers around the row.
                row.MouseLeftButtonUp += (s, e) => { e.Handled = true; OpenBuildUp(); };
                row.KeyDown += (s, e) =>
                {
                    // In WPF Key.Return and Key.Enter are the same value, so this covers Enter.
                    if (e.Key == Key.Return || e.Key == Key.Space) { e.Handled = true; OpenBuildUp(); }
                };
                // The hover highlight reuses the row-line brush and is cleared on leave.
                row.MouseEnter += (s, e) => row.Background = B("HnRowLine");
                row.MouseLeave += (s, e) => row.Background = Brushes.Transparent;
            }
            return row;
        }

        /// <summary>The Lets Water Through row — read from the Build-Up Materials list: a
        /// surface counts as permeable exactly when every layer of its build-up says so.</summary>
        internal Border LetsWaterRow(List<VariantBuildUp> bus)
        {
            List<BuildUpMaterial> mats;
            // Materials are read once per row. A failed read leaves the list empty, every lookup
            // returns null, and each build-up is then judged with no materials found.
            try { mats = Db.GetBuildUpMaterials(); }
            catch (Exception ex) { Fault.Note("CardSheetWindow — the Build-Up Materials were not read", ex); mats = new List<BuildUpMaterial>(); }
            // A layer's material is found by exact id first, then by trimmed name compared
            // case-insensitively. No id match and a blank name give null.
            Func<string, string, BuildUpMaterial> byRef = (id, name) =>
            {
                if (!string.IsNullOrEmpty(id))
                {
                    var m = mats.FirstOrDefault(x => x.Id == id);
                    if (m != null) return m;
                }
                var n = (name ?? "").Trim();
                return n.Length == 0 ? null : mats.FirstOrDefault(x =>
                    string.Equals((x.Name ?? "").Trim(), n, StringComparison.OrdinalIgnoreCase));
            };
            var lines = new List<string>();
            foreach (var b in bus)
            {
                // Core's one reading of the lists: null when nothing lies under the piece,
                // empty when every layer lets water through, else the layer that does not.
                string sealer = Core.SiteUse.SiteFacts.Sealer(b.Layers, byRef);
                // Three outcomes per build-up. A sealing layer is named in lower case, e.g.
                // "Concrete Base" reads "No · its concrete base lets no water through".
                string v = sealer == null ? "No · its build-up has no layer under the piece yet"
                    : sealer.Length == 0  ? "Yes · every layer of its build-up"
                    : $"No · its {sealer.ToLowerInvariant()} lets no water through";
                // As in the Build-Up row, names prefix the lines only when there are several
                // build-ups.
                lines.Add((bus.Count > 1 ? b.Name + "  " : "") + v);
            }
            var dock = new DockPanel { LastChildFill = true, MinHeight = 24 };
            // The label is top-aligned with a small padding so it lines up with the first of
            // several value lines.
            var name = new TextBlock { Text = "Lets Water Through", Width = 124, FontSize = 11.5,
                Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Top,
                Foreground = B("HnInk2"), Padding = new Thickness(0, 4, 0, 0) };
            DockPanel.SetDock(name, Dock.Left);
            dock.Children.Add(name);
            var val = new StackPanel { VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 3, 0, 3) };
            // An empty build-up list gives no lines, so the value column stays blank.
            foreach (var v in lines) val.Children.Add(new TextBlock { Text = v, FontSize = 11.5,
                Foreground = B("HnInk"), TextTrimming = TextTrimming.CharacterEllipsis });
            dock.Children.Add(val);
            return new Border { Child = dock, BorderBrush = B("HnRowLine"),
                BorderThickness = new Thickness(0, 0, 0, 1),
                ToolTip = "Read from Edit the Lists ▸ Build-Up Materials: a surface counts as permeable only when every layer of its build-up lets water through" };
        }

        /// <summary>The Laid On row — the names of the build-ups a placement of this variant
        /// can stand on, each placement choosing its own.</summary>
        internal Border LaidOnRow(List<VariantBuildUp> bus)
        {
            var dock = new DockPanel { LastChildFill = true, MinHeight = 24 };
            var name = new TextBlock { Text = "Laid On", Width = 124, FontSize = 11.5,
                Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
                Foreground = B("HnInk2") };
            DockPanel.SetDock(name, Dock.Left);
            dock.Children.Add(name);
            // Names are joined in stored order, e.g. "On Grade · On Slab"; the text is trimmed
            // with an ellipsis when it is too wide.
            dock.Children.Add(new TextBlock { Text = string.Join(" · ", bus.Select(b => b.Name)),
                FontSize = 11.5, FontWeight = System.Windows.FontWeights.SemiBold, Foreground = B("HnInk"),
                VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis });
            return new Border { Child = dock, BorderBrush = B("HnRowLine"),
                BorderThickness = new Thickness(0, 0, 0, 1),
                ToolTip = "The Lay window's Laid On starts on the first; each placement picks its own" };
        }

        /// <summary>One build-up as a strip — its layers as a section, each under its hatch,
        /// membranes as dashed lines, and a dashed course below.</summary>
        private UIElement BuildUpStrip(VariantBuildUp b)
        {
            // A fixed 98×44 canvas clipped to its bounds, so layers that overrun the height are
            // cut off, not spilled.
            var canvas = new Canvas { Width = 98, Height = 44, ClipToBounds = true };
            var layers = b.Layers;
            double totMm = 0; int realCount = 0;
            // Membranes add neither thickness nor count; only real layers share the height.
            foreach (var l in layers)
                if (!l.IsMembrane) { totMm += Math.Max(0, l.ThicknessMm); realCount++; }
            const double buildH = 37;
            double y = 1;
            var membraneYs = new List<double>();
            for (int i = 0; i < layers.Count; i++)
            {
                var l = layers[i];
                // A membrane takes no height; its y is kept so a dashed line is drawn there after
                // every layer.
                if (l.IsMembrane) { membraneYs.Add(y); continue; }
                // Each real layer gets its share of 37, but never less than 4. Example: 60, 30 and
                // 210 mm make 300, giving 7.4, 3.7 raised to 4, and 25.9. When no thickness is
                // set, each real layer gets 37 divided by their count.
                double hi = realCount == 0 ? 0
                    : (totMm > 0 ? Math.Max(4, buildH * (Math.Max(0, l.ThicknessMm) / totMm))
                                 : buildH / realCount);
                // The pattern and angle drawn come from BuildUps.SectionOf, given the layer, the
                // Slot 2 symbol and the material lookup.
                var section = BuildUps.SectionOf(l, SlotOf(2), Db.FindBuildUpMaterial, 1);
                // Children paint in the order added: fill, then hatch, then outline, so the
                // outline stays visible over the hatch.
                canvas.Children.Add(Pos(new Rectangle { Width = 98, Height = Math.Max(1, hi),
                    Fill = new SolidColorBrush(Color.FromRgb(0x25, 0x27, 0x27)) }, 0, y));
                var ink = BuildUpWindow.HatchInk(section.Pattern, section.Angle, 98, Math.Max(1, hi), 5);
                // When HatchInk returns null the layer still shows its fill and outline.
                if (ink != null) canvas.Children.Add(Pos(ink, 0, y));
                canvas.Children.Add(Pos(new Rectangle { Width = 98, Height = Math.Max(1, hi),
                    Stroke = new SolidColorBrush(Color.FromRgb(0x8E, 0x91, 0x8C)), StrokeThickness = 0.8 }, 0, y));
                y += hi;
            }
            // The dashed course sits right under the last real layer. In the example above it
            // starts at y 38.3 and ends within the 44 height.
            canvas.Children.Add(Pos(new Rectangle { Width = 98, Height = 5,
                Fill = new SolidColorBrush(Color.FromRgb(0x25, 0x27, 0x27)),
                Stroke = new SolidColorBrush(Color.FromRgb(0x8E, 0x91, 0x8C)), StrokeThickness = 0.8,
                StrokeDashArray = new DoubleCollection { 3, 3 } }, 0, y));
            // Membranes are drawn last so their dashed lines sit over the layer fills at the
            // joins.
            foreach (var my in membraneYs)
                canvas.Children.Add(new Line { X1 = 0, X2 = 98, Y1 = my, Y2 = my,
                    Stroke = new SolidColorBrush(Color.FromRgb(0xE8, 0xE2, 0xC8)), StrokeThickness = 2,
                    StrokeDashArray = new DoubleCollection { 2.3, 1 } });
            return canvas;
        }

        /// <summary>
        /// Sets the canvas position and returns the element, so it can be placed inline inside
        /// Children.Add.
        /// </summary>
        private static UIElement Pos(UIElement e, double x, double y)
        { Canvas.SetLeft(e, x); Canvas.SetTop(e, y); return e; }

        /// <summary>Open the Build-Up window for this variant; on a save re-read the Section
        /// slot, tell the owner, and say so.  The reference panes are re-shown either way.</summary>
        private void OpenBuildUp()
        {
            bool changed = false;
            // Open returns whether the build-up was saved in the window.
            try { changed = BuildUpWindow.Open(this, _def, _variantKey ?? ""); }
            catch (Exception ex)
            {
                Fault.Note("CardSheetWindow — the Build-Up window did not open", ex);
                CardSay("The Build-Up window did not open: " + ex.Message, true);
                // On failure the panes are not rebuilt and the card shows the error.
                return;
            }
            if (changed)
            {
                // A saved build-up can change the Section slot, so the hatch tab is loaded again.
                try { LoadHatchTab(); } catch (Exception ex) { Fault.Note("CardSheetWindow — the Section slot was not re-read", ex); }
                if (_onChanged != null) { try { _onChanged(_variantKey); } catch { } }
                CardSay("Build-Up saved.", false);
            }
            // The panes are rebuilt after the window closes, whether or not anything was saved.
            BuildRefBody();
        }

        /// <summary>Open a variant on the card — reveal the variant's own properties pane.</summary>
        private void OpenVariant(string variantKey)
        {
            // Reveals the variant's properties pane through RevealLegacy.
            RevealLegacy(VarPropsTab);
        }

        private void RefSizes()
        {
            var body = new StackPanel();
            // Column widths are kept under the "plantsizes" key; the header callback rebuilds the
            // panes through BuildRefBody.
            var cols = Hn.Widths("plantsizes", new[] { new Hn.Col("", 18), new Hn.Col("Supply size", 0, 2),
                new Hn.Col("Unit", 70), Hn.Acts(2) });
            var rows = new StackPanel();
            rows.Children.Add(Hn.ListHead(this, cols, "plantsizes", () => BuildRefBody(), null));
            int n = 0;
            try
            {
                // Null sizes are skipped and not counted in the header.
                foreach (var s in Db.GetBlockSizes(_def.Id))
                {
                    if (s == null) continue;
                    n++;
                    var act = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
                    // The edit action does not pass this size to Edit_Click; it calls Edit_Click
                    // with nulls, the same as the add row.
                    act.Children.Add(Hn.RowAct(this, "✎", "Edit this size", null, () => Edit_Click(null, null)));
                    rows.Children.Add(Hn.ListRow(this, cols, new UIElement[] { Hn.State(this, "●", "ok"), Hn.Value(this, s.Label ?? ""), Hn.Mono(this, s.Unit ?? ""), act }, false, null));
                }
            }
            catch (Exception ex) { Fault.Note("CardSheetWindow.RefSizes — the sizes are not listed", ex); }
            // The add row.
            var addCols = new[] { new Hn.Col("", 18), new Hn.Col("", 0, 1) };
            // The add row has its own two columns, so its label spans the width the size columns
            // would take.
            rows.Children.Add(Hn.ListRow(this, addCols, new UIElement[] { Hn.State(this, "＋", null), Hn.Label(this, "Add a size…") }, false, () => Edit_Click(null, null)));
            body.Children.Add(rows);
            body.Children.Add(Hn.Hint(this, "A size is what the nursery supplies, so it is what the schedule counts and the BOQ prices."));
            // A read that fails part-way keeps the rows already listed, and the header counts
            // them.
            RefBody.Children.Add(Hn.Group(this, "Sizes", n == 0 ? "none" : n.ToString(), null, body));
        }
        private void RefPlanting()
        {
            // The block's planting rules: spacing (amber when unset), density and rootball.
            var t = Hn.Table(this);
            string spacing = null, density = null, root = null;
            // Keys missing from the block's props leave their value null, which shows as "not set"
            // or "—". A failed read leaves all three blank.
            try { var props = Db.ItemProps(_def.Id); props.TryGetValue("planting_spacing", out spacing); props.TryGetValue("density", out density); props.TryGetValue("rootball", out root); }
            catch (Exception ex) { Fault.Note("CardSheetWindow.RefPlanting — the planting rows are blank", ex); }
            // A blank spacing is marked amber both here and in the group header, since placing
            // along a path and filling an area rely on it.
            Hn.Row(this, t, "Spacing", string.IsNullOrWhiteSpace(spacing) ? "not set" : spacing,
                false, string.IsNullOrWhiteSpace(spacing) ? "amber" : null);
            Hn.Row(this, t, "Density (area fill)", string.IsNullOrWhiteSpace(density) ? "—" : density);
            Hn.Row(this, t, "Rootball", string.IsNullOrWhiteSpace(root) ? "—" : root);
            var body = new StackPanel();
            body.Children.Add(t);
            body.Children.Add(Hn.Hint(this, "Spacing is what Place-along-a-path and Fill-an-area use."));
            RefBody.Children.Add(Hn.Group(this, "Planting", string.IsNullOrWhiteSpace(spacing) ? "not set" : spacing,
                string.IsNullOrWhiteSpace(spacing) ? "amber" : null, body));
        }
    }
}
