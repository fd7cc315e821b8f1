/*
 * Builds the picture tiles of the project items window and the right-click menu behind each tile.
 * Each tile is a face with a picture, code and sub lines and the placed quantity, plus mouse
 * handlers for hover, pick, double-click open, drag and menu. Pictures come from one of several
 * sources: a true-tile image if one is found, otherwise a lay drawn with WPF geometry; a light
 * code drawn as a beam glow with its mark; or an item's symbol, hatch or thumbnail. Tiles are
 * registered in the shared _tiles list, and their index is compared with _tileAt for lighting. The
 * press, release and move handlers share the drag fields, which are cleared on every release. Data
 * read failures are noted through Fault.Note and give a fallback picture, text or empty list
 * instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Effects;
using LandscapeSuite.Core;

namespace LandscapeSuite.UI
{
    public partial class ProjectItemsWindow : Window
    {
        /// <summary>
        /// EnsurePane runs on every read of Pane, but RunWaiting reads _pane directly, so it is
        /// false while no pane exists.
        /// </summary>
        internal WayPane Pane { get { EnsurePane(); return _pane; } }
        internal bool RunWaiting { get { return _pane != null && _pane.Running; } }
        internal bool Shrunk { get { return _shrunk; } }
        internal bool HoldsRight { get { return _holdsRight; } }
        internal CursorTag TagAtCursor { get { return _tag; } }

        /// <summary>
        /// The quantity line reads like "12 m²" when q &gt; 0 and "not drawn" otherwise. Its ink is
        /// a fixed blue-grey for the current tile, HnInk2 when drawn and HnInk3 when not. The menu
        /// and peek are factories, called only when they are needed.
        /// </summary>
        Border Tile(TileRef tr, UIElement picture, string codeLine, string subLine, UIElement meta,
                    double q, string u, bool on, UIElement delta, Func<ContextMenu> menu,
                    Func<PeekContent> peek,
                    bool codeMono = true, string codeTip = null, string subTip = null)
        {
            Border t = TileFace(this, picture, codeLine, subLine, meta,
                q > 0 ? Num(q) + " " + u : "not drawn",
                on ? Paint("#2E4258") : q > 0 ? B("HnInk2") : B("HnInk3"),
                on, delta, null, null, codeMono, codeTip, subTip);
            t.Cursor = Cursors.Hand;
            t.Focusable = true; t.FocusVisualStyle = null;
            tr.Host = t;
            // The index is taken before Add, so it equals tr's position in _tiles. The hover
            // handlers and the lighting check below compare it with _tileAt.
            int index = _tiles.Count; _tiles.Add(tr);
            // Hover recolouring applies only to tiles that are not the current one. It also skips
            // the tile that _tileAt holds while the pictures are focused, so hovering over that
            // tile leaves its background alone.
            if (!on)
            {
                t.MouseEnter += (s, e) => { if (!_onPictures || _tileAt != index) t.Background = B("HnRowLine"); };
                t.MouseLeave += (s, e) => { if (!_onPictures || _tileAt != index) t.Background = B("HnSunken"); };
            }

            t.PreviewMouseLeftButtonDown += (s, e) =>
            {
                // On a double press, clearing _dragFrom stops DragMaybe from starting a drag, and
                // _openedByDouble stops the following release from picking. The open is deferred
                // until the button is released, and the delegate clears the flag before calling
                // Open.
                if (e.ClickCount >= 2)
                {
                    e.Handled = true;
                    _dragFrom = null; _openedByDouble = true;
                    HidePeek();
                    PressGuard.OpenAfterRelease(t, delegate { _openedByDouble = false; tr.Open(); });
                    return;
                }
                // A single press records the window-relative start point and the tile, which
                // DragMaybe uses on later moves.
                _dragFrom = e.GetPosition(this); _dragTile = tr;
            };
            t.MouseLeftButtonUp += (s, e) =>
            {
                // A release that ends a drag or a double-click open must not also pick. All four
                // drag fields are reset on every release, whichever case applies.
                bool opened = _dragStarted || _openedByDouble;
                _dragFrom = null; _dragTile = null; _dragStarted = false; _openedByDouble = false;
                if (opened) return;
                // The pick is followed by CarryRunOn.
                e.Handled = true; tr.Pick();
                CarryRunOn();
            };
            t.MouseMove += (s, e) => DragMaybe(e);
            t.MouseRightButtonUp += (s, e) =>
            {
                e.Handled = true;
                HidePeek();
                // Right-click picks the tile first so the menu acts on the current item, and a
                // failed pick is ignored so the menu still opens. The menu is built fresh on every
                // click; a null factory or a null result shows nothing.
                try { tr.Pick(); } catch { }
                ContextMenu cm = menu == null ? null : menu();
                if (cm == null) return;
                // The menu is placed at the mouse point with the window as its target, and it is
                // styled before it opens.
                cm.PlacementTarget = this; cm.Placement = PlacementMode.MousePoint;
                DarkMenu.Apply(cm, this);
                cm.IsOpen = true;
            };
            AttachPeek(t, peek);
            // A tile rebuilt while it is the lit one gets its selected border straight away,
            // without waiting for a focus change.
            if (_onPictures && _tileAt == index) Lit(t, true);
            return t;
        }

        /// <summary>
        /// The lit tile gets a 2 px HnSelInk border, and others get 1 px HnEdge. A null tile is
        /// ignored.
        /// </summary>
        void Lit(Border t, bool on)
        {
            if (t == null) return;
            t.BorderBrush = B(on ? "HnSelInk" : "HnEdge");
            t.BorderThickness = new Thickness(on ? 2 : 1);
        }

        /// <summary>
        /// Laying patterns are read from the database once and then reused. If the read throws, the
        /// list stays empty but non-null, so later calls do not retry and every lookup returns
        /// null. Names match case-insensitively, and the first match wins.
        /// </summary>
        PatternFact PatternOf(string name)
        {
            if (_patFacts == null)
            {
                _patFacts = new List<PatternFact>();
                try
                {
                    foreach (LandscapeSuite.Data.LayingPattern p in LandscapeSuite.Data.Db.GetLayingPatterns())
                        _patFacts.Add(new PatternFact(p.Name, p.Bond, p.BondAngle));
                }
                catch (Exception ex)
                {
                    LandscapeSuite.Core.Fault.Note("ProjectItemsWindow — the laying patterns were not read", ex);
                }
            }
            return _patFacts.FirstOrDefault(q => string.Equals(q.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Colours are found by passing the item's properties to ItemColours, then choosing the
        /// slot named by the variant key. On failure the list is empty, and the drawn lay then
        /// falls back to a single grey fill.
        /// </summary>
        List<ItemColour> Colours(LandscapeSuite.Data.BlockDef def, string vk)
        {
            try
            {
                return VariantColours.Of(ItemColours.Of(PropsOf(def.Id)), VariantColours.SlotOf(vk));
            }
            catch (Exception ex)
            {
                LandscapeSuite.Core.Fault.Note("ProjectItemsWindow — a variant's colours were not read", ex);
                return new List<ItemColour>();
            }
        }

        /// <summary>
        /// The brush is frozen so it can be shared. A hex string that cannot be parsed gives gray
        /// instead of throwing.
        /// </summary>
        static Brush Paint(string hex)
        {
            try { SolidColorBrush b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)); b.Freeze(); return b; }
            catch { return Brushes.Gray; }
        }

        /// <summary>
        /// The overload without an item id passes null for it.
        /// </summary>
        internal static string TileSizeWords(string vk, string d) { return TileSizeWords(null, vk, d); }
        /// <summary>
        /// Checks run in order: a road run gets plain size words, otherwise kerb family words are
        /// used if they are non-empty, and anything else falls back to plain size words.
        /// </summary>
        internal static string TileSizeWords(string itemId, string vk, string d)
        {
            if (Core.Placing.PlacingRoads.IsRun(itemId, vk)) return SizeWords(d);
            string kerb = Core.Kerbs.KerbFamily.SizeWords(itemId, vk, (IDictionary<string, string>)null);
            if (!string.IsNullOrEmpty(kerb)) return kerb;
            return SizeWords(d);
        }
        /// <summary>
        /// Only width and length are kept, and thickness is dropped. For example, if SplitSize
        /// gives width 600, length 300 and thickness 50, the result is "600 × 300". If both are
        /// blank, the result is "no size".
        /// </summary>
        internal static string SizeWords(string d)
        {
            string w, l, th;
            VariantCode.SplitSize(d, out w, out l, out th);
            List<string> parts = new List<string>();
            foreach (string s in new string[] { w, l })
                if (!string.IsNullOrWhiteSpace(s)) parts.Add(s.Trim());
            return parts.Count > 0 ? string.Join(" × ", parts.ToArray()) : "no size";
        }

        /// <summary>
        /// A true-tile image is preferred. Only when there is none is the lay drawn, with the key's
        /// third part used as the pattern name. Colours are read only for the presentation look;
        /// otherwise the lay is drawn as outlines.
        /// </summary>
        UIElement VariantPicture(LandscapeSuite.Data.BlockDef def, string vk, bool pres, double w, double h)
        {
            UIElement truth = TrueTilesPicture(def, vk, pres, w, h);
            if (truth != null) return truth;
            string cat, size, dim, sub;
            CountEngine.SplitVariantKey(vk, out cat, out size, out dim, out sub);
            return VariantPictureOf(vk, PatternOf(dim),
                pres ? Colours(def, vk) : new List<ItemColour>(), pres, w, h, "no size");
        }
        /// <summary>
        /// Returns null for every miss (no look, no path, no cached image, or an exception) so the
        /// caller can fall back to a drawn lay. The presentation look uses the colour image on a
        /// dark ground, and the plain look uses the drawing on white. UniformToFill with clipping
        /// crops the image to fill the frame.
        /// </summary>
        UIElement TrueTilesPicture(LandscapeSuite.Data.BlockDef def, string vk, bool pres, double w, double h)
        {
            try
            {
                Core.Lay.TileLook look = TrueTilePictures.LookFor(def == null ? null : def.Id, vk,
                    def == null ? null : PropsOf(def.Id));
                if (look == null) return null;
                string path = pres ? TrueTilePictures.Colour(look) : TrueTilePictures.Drawing(look);
                ImageSource img = string.IsNullOrEmpty(path) ? null : ImageCache.Get(path, 256);
                if (img == null) return null;
                Grid g = new Grid { Width = w, Height = h, ClipToBounds = true };
                g.Background = pres ? Paint("#1B1B1B") : (Brush)Brushes.White;
                Image im = new Image { Source = img, Stretch = Stretch.UniformToFill,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center };
                RenderOptions.SetBitmapScalingMode(im, BitmapScalingMode.HighQuality);
                g.Children.Add(im);
                return g;
            }
            catch (Exception ex)
            {
                LandscapeSuite.Core.Fault.Note("ProjectItemsWindow — a variant's true tiles were not shown", ex);
                return null;
            }
        }
        /// <summary>
        /// The tile size is read from the key part in the first out position. If that size cannot
        /// be read, or its width or length is not positive, the canvas carries only the noSize
        /// label, wrapped inside a 6 px margin.
        /// </summary>
        internal static UIElement VariantPictureOf(string vk, PatternFact pf, List<ItemColour> cols,
                                                   bool pres, double w, double h, string noSize)
        {
            Canvas c = new Canvas { Width = w, Height = h, ClipToBounds = true,
                Background = pres ? Paint("#1B1B1B") : (Brush)Brushes.White };
            string size, cat, dim, sub;
            CountEngine.SplitVariantKey(vk, out size, out cat, out dim, out sub);
            double tw, tl, th;
            if (!VariantRules.ReadSize(size, out tw, out tl, out th) || tw <= 0 || tl <= 0)
            {
                c.Children.Add(new TextBlock { Text = noSize ?? "no size", FontSize = 10,
                    Foreground = Brushes.Gray, Margin = new Thickness(6),
                    TextWrapping = TextWrapping.Wrap, Width = Math.Max(10, w - 12) });
                return c;
            }
            try
            {
                bool hasPat = pf != null && !string.IsNullOrEmpty(pf.Bond);
                // A pattern's bond code gives the spec. Without a pattern, or if the code yields
                // no spec, the lay is stack bond with one-line joints.
                Core.Lay.LaySpec spec = hasPat ? Core.Lay.LaySource.SpecFromBondCode(pf.Bond, tw, tl, "one", 0) : null;
                if (spec == null) spec = new Core.Lay.LaySpec(Core.Lay.LayBond.Stack, tw, tl, Core.Lay.LayJoint.OneLine, 0);
                // The laid area is 4.5 times the longer tile side, clamped to 400–9000 layout
                // units. For a 600 × 300 tile this gives 2700 units. The height keeps the
                // picture's aspect ratio, and k maps units to pixels: with w = 180, k = 180 / 2700
                // ≈ 0.067.
                double areaW = Math.Max(400, Math.Min(9000, Math.Max(tw, tl) * 4.5));
                double areaH = areaW * h / w;
                double k = w / areaW;
                // The lay origin sits 5 % in from the area's corner and is turned by the pattern
                // angle when a pattern applies.
                Core.Lay.LayPlace place = new Core.Lay.LayPlace(new Core.Lay.LayPt(areaW * 0.05, areaH * 0.05), hasPat ? pf.Angle : 0);
                // The area grown by 10 % on each side is turned into lay-local coordinates, and
                // its bounding box is taken. This lets a rotated lay still cover the canvas
                // corners.
                double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;
                foreach (Core.Lay.LayPt crn in new Core.Lay.LayPt[] {
                    new Core.Lay.LayPt(-areaW * 0.1, -areaH * 0.1), new Core.Lay.LayPt(areaW * 1.1, -areaH * 0.1),
                    new Core.Lay.LayPt(areaW * 1.1, areaH * 1.1), new Core.Lay.LayPt(-areaW * 0.1, areaH * 1.1) })
                {
                    Core.Lay.LayPt l = place.ToLocal(crn);
                    x0 = Math.Min(x0, l.X); y0 = Math.Min(y0, l.Y);
                    x1 = Math.Max(x1, l.X); y1 = Math.Max(y1, l.Y);
                }
                List<Core.Lay.LayPt[]> tiles = Core.Lay.LayCount.Tiles(spec, x0, y0, x1, y1, place);
                // At most 2500 tiles are drawn, which bounds the geometry built for very small
                // tiles.
                if (tiles.Count > 2500) tiles = tiles.Take(2500).ToList();
                // The Y axis is flipped because canvas Y grows downward while lay Y grows upward.
                Func<Core.Lay.LayPt, Point> pt =
                    q => new Point(q.X * k, (areaH - q.Y) * k);
                if (cols == null) cols = new List<ItemColour>();
                List<List<Core.Lay.LayPt[]>> byColour = new List<List<Core.Lay.LayPt[]>>();
                // There is at least one bucket, so an empty colour list still draws every tile.
                int n = Math.Max(1, cols.Count);
                for (int i = 0; i < n; i++) byColour.Add(new List<Core.Lay.LayPt[]>());
                // The fixed seed gives the same colour spread on every redraw, as long as Tiles
                // returns them in the same order. With a single bucket, no random number is drawn.
                Random r = new Random(1234);
                foreach (Core.Lay.LayPt[] tri in tiles) byColour[n == 1 ? 0 : r.Next(n)].Add(tri);
                for (int ci = 0; ci < n; ci++)
                {
                    // One geometry per colour bucket, with each tile as a closed, filled figure,
                    // so each colour is a single Path. The fill is the bucket's colour in the
                    // presentation look, grey if that look has no colours, and none in the plain
                    // look, which leaves black outlines on white.
                    StreamGeometry geo = new StreamGeometry();
                    using (StreamGeometryContext g = geo.Open())
                    {
                        foreach (Core.Lay.LayPt[] tri in byColour[ci])
                        {
                            g.BeginFigure(pt(tri[0]), true, true);
                            for (int i = 1; i < tri.Length; i++)
                                g.LineTo(pt(tri[i]), true, false);
                        }
                    }
                    geo.Freeze();
                    c.Children.Add(new System.Windows.Shapes.Path { Data = geo,
                        Fill = pres ? (cols.Count > 0 ? Paint(cols[ci].Hex) : Paint("#6E6A64")) : null,
                        Stroke = pres ? Paint("#0E0E0E") : Brushes.Black, StrokeThickness = 0.8 });
                }
            }
            catch (Exception ex)
            {
                // A failure leaves whatever was already added to the canvas, and the canvas is
                // still returned.
                LandscapeSuite.Core.Fault.Note("ProjectItemsWindow — a variant's picture was not drawn", ex);
            }
            return c;
        }

        /// <summary>
        /// The mark's symbol id is looked up in order: the light's mark in the database, then the
        /// light's SymbolId, or the item's SymbolId when there is no light. Any failure leaves
        /// markPath null, and the picture then shows "no mark yet".
        /// </summary>
        UIElement CodePicture(LandscapeSuite.Data.BlockDef def, LandscapeSuite.Data.LightVariant lv, double w, double h)
        {
            string markPath = null;
            try
            {
                string sid = null;
                if (lv != null) { try { sid = LandscapeSuite.Data.Db.LightMarkOf(lv.Id); } catch { } }
                if (string.IsNullOrEmpty(sid)) sid = (lv != null) ? lv.SymbolId : def.SymbolId;
                LandscapeSuite.Data.CategorySymbol s =
                    string.IsNullOrEmpty(sid) ? null : LandscapeSuite.Data.Db.GetCategorySymbol(sid);
                markPath = s == null ? null : ThumbnailService.SymbolThumbCached(s);
            }
            catch (Exception ex) { LandscapeSuite.Core.Fault.Note("ProjectItemsWindow — a code's mark was not read", ex); }
            return CodePictureOf(this, lv == null ? null : lv.Beam, lv == null ? null : lv.Cct, markPath, w, h);
        }
        internal static UIElement CodePictureOf(FrameworkElement o, string beamText, string cctText,
                                                string markPath, double w, double h)
        {
            Grid g = new Grid { Width = w, Height = h, Background = Paint("#1B1E1C"), ClipToBounds = true };
            try
            {
                // The beam defaults to 360, a full circle. Otherwise the first number in the text
                // is used if it is positive, capped at 360. For example, "24° spot" gives 24 and a
                // cone.
                double beam = 360;
                if (!string.IsNullOrWhiteSpace(beamText))
                { Match bm = Regex.Match(beamText, @"(\d+(?:\.\d+)?)"); double dv;
                  if (bm.Success && double.TryParse(bm.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out dv) && dv > 0) beam = Math.Min(360, dv); }
                // The colour temperature defaults to 3000. Otherwise the first four consecutive
                // digits are used, so "4000K" gives 4000. That falls in the middle band, since
                // below 3300, below 4500 and the rest each get their own tint.
                double k = 3000;
                if (!string.IsNullOrWhiteSpace(cctText))
                { Match cm = Regex.Match(cctText, @"(\d{4})"); double kd;
                  if (cm.Success && double.TryParse(cm.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out kd)) k = kd; }
                Color gc = k < 3300 ? Color.FromArgb(112, 242, 178, 92)
                         : k < 4500 ? Color.FromArgb(96, 244, 238, 216)
                         : Color.FromArgb(96, 169, 200, 242);
                // A full beam draws a circle of radius 0.42 h, and any narrower beam draws a cone
                // of radius 0.46 h. Both are filled with a gradient fading from the tint to the
                // same colour at zero alpha.
                System.Windows.Shapes.Path beamPath = new System.Windows.Shapes.Path
                {
                    Data = beam >= 360
                        ? (Geometry)new EllipseGeometry(new Point(w / 2, h / 2), h * 0.42, h * 0.42)
                        : Hn.ConeGeometry(w / 2, h / 2, h * 0.46, beam),
                    Fill = new RadialGradientBrush(gc, Color.FromArgb(0, gc.R, gc.G, gc.B))
                    { Center = new Point(0.5, 0.5), GradientOrigin = new Point(0.5, 0.5),
                        RadiusX = 0.5, RadiusY = 0.5, MappingMode = BrushMappingMode.RelativeToBoundingBox }
                };
                g.Children.Add(beamPath);
                // The mark is drawn at 82 % of the height only if its file exists. If the file
                // exists but the cache returns no image, neither the mark nor the label appears.
                if (!string.IsNullOrEmpty(markPath) && File.Exists(markPath))
                {
                    ImageSource im = ImageCache.Get(markPath, 256);
                    if (im != null) g.Children.Add(new Image { Source = im, Width = h * 0.82, Height = h * 0.82, Stretch = Stretch.Uniform });
                }
                else
                {
                    g.Children.Add(new TextBlock { Text = "no mark yet", FontSize = 10,
                        Foreground = Hn.Br(o, "HnInk3"), HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 0, 4) });
                }
            }
            catch (Exception ex)
            {
                LandscapeSuite.Core.Fault.Note("ProjectItemsWindow — a code's picture was not drawn", ex);
            }
            return g;
        }

        /// <summary>
        /// The item's SymbolId is replaced by the first block job's SymbolId when that is
        /// non-empty. A failed block job lookup is ignored and keeps the item's own id, and an
        /// empty id yields null.
        /// </summary>
        LandscapeSuite.Data.CategorySymbol SymbolOf(LandscapeSuite.Data.BlockDef def) { return LiveSymbolOf(def); }
        internal static LandscapeSuite.Data.CategorySymbol LiveSymbolOf(LandscapeSuite.Data.BlockDef def)
        {
            if (def == null) return null;
            try
            {
                string id = def.SymbolId;
                try
                {
                    LandscapeSuite.Data.BlockDef bj = LandscapeSuite.Data.Db.BlockJobFirst(def.Id);
                    if (bj != null && !string.IsNullOrEmpty(bj.SymbolId)) id = bj.SymbolId;
                }
                catch { }
                return string.IsNullOrEmpty(id) ? null : LandscapeSuite.Data.Db.GetCategorySymbol(id);
            }
            catch (Exception ex) { LandscapeSuite.Core.Fault.Note("ProjectItemsWindow — the item's symbol was not read", ex); return null; }
        }
        /// <summary>
        /// The text shows the symbol name first, then the Background Hatch pattern, then the "no
        /// symbol yet" wording. The peek form is capitalised and longer.
        /// </summary>
        static string DrawsWords(LandscapeSuite.Data.BlockDef def, LandscapeSuite.Data.CategorySymbol sym, bool peek)
        {
            string head = peek ? "Draws as " : "draws as ";
            if (sym != null) return head + sym.Name;
            LandscapeSuite.Data.AllocatedHatch h = def == null ? null : LandscapeSuite.Core.BaseHatchLook.Of(def.Id);
            if (h != null) return head + "its Background Hatch, " + h.Pattern;
            return peek ? "No symbol yet: asked the first time it is placed"
                        : "no symbol yet: asked the first time";
        }
        /// <summary>
        /// A symbol gives its cached thumbnail, and with no symbol the hatch picture is used.
        /// Either failure is ignored. When the chosen path is empty or missing on disk, the item's
        /// ThumbPath is tried, and the result is null unless that file exists.
        /// </summary>
        internal static string SelfPicturePath(LandscapeSuite.Data.BlockDef def,
                                               LandscapeSuite.Data.CategorySymbol sym)
        {
            if (def == null) return null;
            string path = null;
            try { if (sym != null) path = ThumbnailService.SymbolThumbCached(sym); } catch { }
            try { if (sym == null) path = BaseHatchLook.Picture(BaseHatchLook.Of(def.Id)); } catch { }
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) path = def.ThumbPath;
            return (!string.IsNullOrEmpty(path) && File.Exists(path)) ? path : null;
        }

        /// <summary>
        /// The image is loaded at size 180 with a 6 px margin. If there is no file or no image, the
        /// text "no symbol yet" is centred instead.
        /// </summary>
        UIElement SelfPicture(LandscapeSuite.Data.BlockDef def, LandscapeSuite.Data.CategorySymbol sym, double w, double h)
        {
            Grid g = new Grid { Width = w, Height = h, Background = Paint("#1B1E1C"), ClipToBounds = true };
            string path = SelfPicturePath(def, sym);
            if (!string.IsNullOrEmpty(path) && File.Exists(path))
            {
                ImageSource img = ImageCache.Get(path, 180);
                if (img != null) { g.Children.Add(new Image { Source = img, Stretch = Stretch.Uniform, Margin = new Thickness(6) }); return g; }
            }
            g.Children.Add(new TextBlock { Text = "no symbol yet", FontSize = 10.5, Foreground = B("HnInk3"),
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center });
            return g;
        }

        /// <summary>
        /// A failed Δ lookup is noted, and Chip then receives null.
        /// </summary>
        UIElement ChildDelta(LandscapeSuite.Data.BlockDef def, string variantKey)
        {
            Problem d = null;
            try { d = DeltaAt(def.Id, variantKey); }
            catch (Exception ex) { LandscapeSuite.Core.Fault.Note("ProjectItemsWindow — a child's Δ was not asked for", ex); }
            return Chip(d);
        }
        UIElement ChildDeltaLight(LandscapeSuite.Data.BlockDef def, string code)
        {
            Problem d = null;
            try { d = DeltaAtLightCode(def.Id, code); }
            catch (Exception ex) { LandscapeSuite.Core.Fault.Note("ProjectItemsWindow — a code's Δ was not asked for", ex); }
            return Chip(d);
        }

        /// <summary>
        /// The disabled header shows the item name and a code: the light's code, or otherwise one
        /// built from the variant key, or none when both are missing.
        /// </summary>
        ContextMenu TileMenu(LandscapeSuite.Data.BlockDef def, string vk, LandscapeSuite.Data.LightVariant lv)
        {
            double q; string u;
            string dom = DomainOf(def);
            ContextMenu cm = new ContextMenu();
            string code = lv != null ? lv.Code : (!string.IsNullOrEmpty(vk) ? VariantCode.Of(def, vk) : null);
            cm.Items.Add(new MenuItem { Header = def.Name + (string.IsNullOrEmpty(code) ? "" : "  ·  " + code),
                IsEnabled = false });
            cm.Items.Add(new Separator());
            // Lights count by code and other items by variant. Select Placed is enabled only when
            // q > 0, and it sends the light variant key or vk.
            if (lv != null) PlacedOfLight(def, lv, out q, out u); else PlacedOf(def, vk, out q, out u);
            string selKey = lv != null ? CountEngine.LightVariantKey(lv) : vk;
            MenuItem sel = new MenuItem { Header = q > 0 ? "◎  Select Placed  (" + Num(q) + " " + u + ")" : "◎  Select Placed",
                IsEnabled = q > 0 };
            sel.ToolTip = q > 0 ? "Grip every one of it in this drawing." : "Nothing of it is placed.";
            sel.Click += (s, e) => { if (SelectRequested != null) SelectRequested(def, selKey); };
            cm.Items.Add(sel);

            MenuItem every = new MenuItem { Header = ChangeEveryOneWord,
                IsEnabled = ChangeEveryOneRequested != null };
            every.ToolTip = ChangeEveryOneTip(def.Name);
            // For Soft items, Change every one sends an empty key, meaning the whole item;
            // otherwise it sends the selection key, or an empty key when there is none.
            every.Click += (s, e) => { if (ChangeEveryOneRequested != null)
                ChangeEveryOneRequested(def, dom == Soft ? "" : (selKey ?? "")); };
            cm.Items.Add(every);

            // The tile entry exists only for Hard variants without a light. It is enabled when a
            // tile already exists or the variant has a positive length and width. A failed read
            // leaves tile null, so the entry shows but stays disabled.
            if (dom == Hard && lv == null && !string.IsNullOrEmpty(vk))
            {
                Drawing.TileAsk tile = null;
                try { tile = Drawing.TileRoom.ForVariant(def.Id, vk); }
                catch (Exception ex) { LandscapeSuite.Core.Fault.Note("ProjectItemsWindow — the variant's tile was not read", ex); }
                bool haveTile = tile != null && (tile.Existing != null ||
                                                 (tile.Size != null && tile.Size.L > 0 && tile.Size.W > 0));
                MenuItem door = new MenuItem { Header = "▦  " + Drawing.TileRoom.DoorWord(tile),
                    IsEnabled = haveTile };
                door.ToolTip = haveTile
                    ? "Draw inside the tile with any AutoCAD tool; Save the Tile re-lays the areas wearing it in this drawing."
                    : "A tile is drawn on the variant's size: this variant has none.";
                ToolTipService.SetShowOnDisabled(door, true);
                door.Click += (s, e) => { if (tile != null) Drawing.TileRoom.Request(tile); };
                cm.Items.Add(door);
            }

            // The properties entry is added only for Hard variants that the properties window
            // accepts.
            if (dom == Hard && lv == null && !string.IsNullOrEmpty(vk)
                && TypePropertiesWindow.Takes(def, vk))
            {
                string what = TypePropertiesWindow.TitleFor(def, vk);
                MenuItem props = new MenuItem { Header = "▤  " + what + "…",
                    ToolTip = "Opens " + what + ": what every piece of this type shares." };
                props.Click += (s, e) =>
                {
                    try { TypePropertiesWindow.Open(this, def, vk, null); }
                    catch (Exception ex) { LandscapeSuite.Core.Fault.Note("ProjectItemsWindow — the Properties window did not open", ex); }
                };
                cm.Items.Add(props);
            }
            bool fromLib = false;
            // If the library check throws, the item counts as not in the library and Show in
            // Library is disabled.
            try { fromLib = LandscapeSuite.Data.Db.BlockIdExists(def.Id); } catch { }
            MenuItem show = new MenuItem { Header = "▤  Show in Library", IsEnabled = fromLib };
            show.ToolTip = fromLib ? "Open its library on this item and light it up."
                                   : "The library no longer has it — this project keeps its own copy.";
            show.Click += (s, e) => { if (ShowInLibraryRequested != null) ShowInLibraryRequested(def); };
            cm.Items.Add(show);
            cm.Items.Add(new Separator());
            // Whole-item removal applies to a Hard item without a variant, a Light item without a
            // code, and every Soft or Furn item. Whole items check SafeDrawn, while single
            // variants or codes use q > 0 and RefuseWhy.
            bool whole = (dom == Hard && string.IsNullOrEmpty(vk)) || (dom == Light && lv == null)
                         || dom == Soft || dom == Furn;
            bool drawn = whole ? SafeDrawn(def) : q > 0;
            string rem = whole ? "Take Off the Project" : ItemsLaw.PictureRemoveWord(dom);
            string deny = whole ? (drawn ? "It is used on this project — erase what is drawn with it first." : null)
                                : ItemsLaw.RefuseWhy(q, u);
            // The entry is enabled only when no refusal reason exists, and the reason doubles as
            // the tooltip, shown even while the entry is disabled.
            MenuItem del = new MenuItem { Header = "✕  " + rem, IsEnabled = deny == null, Foreground = B("HnDelta") };
            del.ToolTip = deny ?? (whole ? "Take it off this project. The library is untouched."
                                         : "Take this one off this project.");
            ToolTipService.SetShowOnDisabled(del, true);
            // Whole items are taken off, Hard variants are removed, and light codes are hidden
            // using the counted q and u.
            del.Click += (s, e) =>
            {
                if (whole) { TakeOff(def); return; }
                if (dom == Hard) RemoveVariant(def, vk);
                else if (lv != null) HideCode(def, lv, q, u);
            };
            cm.Items.Add(del);
            return cm;
        }
    }
}
