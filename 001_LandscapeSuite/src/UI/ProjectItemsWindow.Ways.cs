/*
 * Builds the drawer's tiles for the ways an item can be drawn, and the hover preview card, and
 * keeps caches of the quantities, pictures, props and sizes those tiles read. MixedWayKeys picks
 * the ways from the item's normalized kind. MixedWays turns each way into a WayTile whose click
 * reaches MixedWayClicked, which hands it to VerbClicked or starts a steps or ramp command in the
 * active drawing. AttachPeek arms a shared 400 ms dwell timer that calls ShowPeek, which builds a
 * card from a PeekContent factory and places it within the window. The quantity lines come from
 * PlacedMapFor, which groups rows from RowsOfItem's index by variant key; ForgetPlaced clears the
 * caches and records the library stamp that ReadingsStale checks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;

using LandscapeSuite.Core;
using LandscapeSuite.Data;
using LandscapeSuite.Drawing;

namespace LandscapeSuite.UI
{
    public partial class ProjectItemsWindow
    {
        // One item's ways of being drawn.
        internal static List<KeyValuePair<string, string>> MixedWayKeys(string kind, string use)
        {
            var r = new List<KeyValuePair<string, string>>();
            // The choice rests on the normalized kind, compared exactly. "Runs" gets path and
            // areaedge, "Flights" gets the single flight way, "Surfaces" gets lay, border and
            // sect, and any other kind gets lay and sect.
            var k = HardKind.Norm(kind);
            if (k == "Runs")
            {
                r.Add(new KeyValuePair<string, string>("path", "Along a Path"));
                r.Add(new KeyValuePair<string, string>("areaedge", "Round an Edge"));
            }
            else if (k == "Flights")
            {
                // The label reads "Ramp (Two Clicks)" only when use equals "Ramp" ignoring case;
                // any other use, null included, gives "Steps (Two Clicks)".
                r.Add(new KeyValuePair<string, string>(FlightWay, (string.Equals(use, "Ramp", StringComparison.OrdinalIgnoreCase) ? "Ramp" : "Steps") + " (Two Clicks)"));
            }
            else
            {
                r.Add(new KeyValuePair<string, string>("lay", "Lay"));
                if (k == "Surfaces") r.Add(new KeyValuePair<string, string>("border", "Border"));
                r.Add(new KeyValuePair<string, string>("sect", "Section Hatch"));
            }
            return r;
        }

        // Its ways of being drawn, a tile for each.
        private UIElement MixedWays(BlockDef def, string kind, string use, List<string> keys)
        {
            var g = new UniformGrid { Columns = TileColumns(), Margin = new Thickness(8, 4, 2, 2) };
            var kh = ItemKind(def);
            foreach (var w in MixedWayKeys(kind, use))
            {
                var key = w.Key; var name = w.Value;
                // Any key not named here falls through to the section hatch wording, and from
                // MixedWayKeys that can only be "sect".
                var line = key == FlightWay ? "its two levels"
                          : key == "path" ? "draw its line"
                          : key == "areaedge" ? "the paving's edges"
                          : key == "lay" ? "pave an outline"
                          : key == "border" ? "a band round it"
                          : "for a detail: fills an outline, not counted";
                // Only the section hatch way is marked Own, and that flag is passed to the tile
                // twice.
                var v = new Verb(key, "▦", name, line) { Own = key == "sect" };
                // The click closes over this def, kind, keys and verb. WayTip drops the trailing
                // line because the tip already ends with it. For example, "Ramp · Ramp (Two
                // Clicks): its two levels" stays as it is.
                g.Children.Add(WayTile(kh, v, false, true, use + " · " + name + ": " + line, () => MixedWayClicked(def, kind, keys, v), v.Own, line));
            }
            return new StackPanel
            {
                Children = { new TextBlock { Text = "How You Draw It · " + use, FontSize = 10.5, Foreground = B("HnInk3"), Margin = new Thickness(10, 2, 0, 0) }, g }
            };
        }

        private void MixedWayClicked(BlockDef def, string kind, List<string> keys, Verb v)
        {
            // With no item or no variant keys there is nothing to pick, so the click does nothing.
            if (def == null || keys == null || keys.Count == 0) return;
            // The item is picked first, so _pickVk and the verb that follows act on this item.
            if (_pickId != def.Id) PickItem(def.Id);
            // If the current variant key is empty or belongs to another item, the first of this
            // item's keys is used.
            if (string.IsNullOrEmpty(_pickVk) || !keys.Contains(_pickVk)) _pickVk = keys[0];
            if (v.Key != FlightWay)
            {
                // Every way except the flight goes through the common verb path.
                VerbClicked(def, v);
                return;
            }
            // Steps or a ramp, said again at the prompt rather than only back in this bar.
            var ramp = string.Equals(HardKind.FlightSort(def.Id, _pickVk), "Ramp", StringComparison.OrdinalIgnoreCase);
            try
            {
                // The item and variant are saved as "id|variantKey" under a ramp or steps setting.
                // This happens before the document check, so the setting is written even when no
                // drawing is open.
                Db.SetSettingIfChanged(ramp ? "pj_acc_last_ramp" : "pj_acc_last_steps", def.Id + "|" + _pickVk);
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc == null) { Say("Open a drawing to draw the " + (ramp ? "ramp" : "steps") + ".", true); return; }
                QueuedCommand.Mark();
                // The command name is ended by its trailing space. The flags ask AutoCAD to
                // activate the document, not to wrap up an inactive one, and to echo the command.
                doc.SendStringToExecute("\x03\x03_." + (ramp ? "LSRAMP" : "LSSTEPS") + " ", true, false, true);
                Say((ramp ? "Ramp" : "Steps") + " · " + def.Name + ": click the bottom, then the top.");
            }
            catch (Exception ex)
            {
                // ramp is worked out outside the try, so the failure message can still say steps
                // or ramp.
                Fault.Note("ProjectItemsWindow — the mixed item's flight did not start", ex);
                Say("The " + (ramp ? "ramp" : "steps") + " did not start: " + ex.Message, true);
            }
        }

        // ── Picture Peek ──────────────────────────────────────────────────────────────────
        // Everything a preview needs in one small datum. Each row builds its own, from the knowledge the grid already has in hand, so the popup carries no knowledge of its own.
        private void AttachPeek(FrameworkElement el, Func<PeekContent> make)
        {
            // A missing element or factory leaves the element without a peek.
            if (el == null || make == null) return;
            el.MouseEnter += (s, e) =>
            {
                // No peek is armed while a drag is under way.
                if (_dragFrom.HasValue) return;
                // The element and factory are shared fields, so the tile entered last decides what
                // ShowPeek builds.
                _peekOver = el;
                _peekMake = make;
                // Dwell before showing, so a pointer passing over the drawer does not raise a picture at every tile it crosses.
                if (_peekDwell == null)
                {
                    // One timer is made lazily and shared by every tile. Each entry restarts it,
                    // so the 400 ms counts from the tile entered last.
                    _peekDwell = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
                    // Stopping on Tick makes the timer fire once per dwell.
                    _peekDwell.Tick += (s2, e2) => { _peekDwell.Stop(); ShowPeek(); };
                }
                _peekDwell.Stop();
                _peekDwell.Start();
            };
            el.MouseLeave += (s, e) =>
            {
                // The shared state is cleared only if the pointer is leaving the element it
                // belongs to, so a leave from another element does not wipe a newer tile's
                // factory.
                if (ReferenceEquals(_peekOver, el))
                {
                    _peekOver = null;
                    _peekMake = null;
                }
                // Leaving any element always cancels a pending dwell and hides an open peek.
                if (_peekDwell != null) _peekDwell.Stop();
                HidePeek();
            };
        }

        private void HidePeek()
        {
            // Closing is guarded, so a failure here is noted and not thrown out of the mouse
            // handler.
            try { if (_peek != null) _peek.IsOpen = false; }
            catch (Exception ex) { Fault.Note("ProjectItemsWindow — the peek did not close", ex); }
        }

        private void ShowPeek()
        {
            try
            {
                // The element may have been hidden during the dwell, and then no card is shown.
                if (_peekOver == null || _peekMake == null || !_peekOver.IsVisible) return;
                // Anchored to the WINDOW and clamped to it, so a peek over the bar's bottom row does not run off the screen.
                var host = Content as FrameworkElement;
                if (host == null) return;
                // The factory runs at show time, so the card reflects the state after the dwell,
                // not the state at mouse entry.
                var pk = _peekMake();
                if (pk == null) return;
                var panel = new StackPanel { Margin = new Thickness(7), MaxWidth = 420 };
                if (pk.Pictures.Count > 0)
                {
                    // The pictures side by side, each in its own frame.
                    var pair = new StackPanel { Orientation = Orientation.Horizontal };
                    // From the second picture on, a 6-unit left margin separates the frames. A
                    // picture that is not a FrameworkElement gets no margin.
                    for (int i = 0; i < pk.Pictures.Count; i++)
                    {
                        var f = pk.Pictures[i] as FrameworkElement;
                        if (f != null && i > 0) f.Margin = new Thickness(6, 0, 0, 0);
                        pair.Children.Add(new Border { BorderBrush = B("HnEdge"), BorderThickness = new Thickness(1), Child = pk.Pictures[i] });
                    }
                    panel.Children.Add(pair);
                }
                if (!string.IsNullOrEmpty(pk.Title)) panel.Children.Add(new TextBlock { Text = pk.Title, FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = B("HnInk"), Margin = new Thickness(0, 6, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis });
                // The three optional lines always appear in this order, and empty ones are
                // skipped.
                foreach (var line in new[] { pk.Sub, pk.Placed, pk.Door })
                    if (!string.IsNullOrEmpty(line)) panel.Children.Add(new TextBlock { Text = line, FontSize = 10.5, Foreground = B("HnInk3"), Margin = new Thickness(0, 1, 0, 0), TextWrapping = TextWrapping.Wrap });
                var card = new Border { Background = B("HnPanel"), BorderBrush = B("HnEdge2"), BorderThickness = new Thickness(1), Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 12, ShadowDepth = 2, Opacity = 0.5, Color = System.Windows.Media.Colors.Black }, Child = panel };
                // The card is measured with unlimited space to get its natural size, which the
                // panel's MaxWidth of 420 caps. PeekAt needs that size before the card is placed.
                card.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                var sz = card.DesiredSize;
                // The tile's bounds are mapped into the host's coordinates, which are the ones the
                // popup's Relative placement uses.
                var rect = _peekOver.TransformToAncestor(host).TransformBounds(new Rect(0, 0, _peekOver.ActualWidth, _peekOver.ActualHeight));
                double hx, hy;
                // PeekAt takes the tile rectangle, the card size, the host size and a margin of 8,
                // and returns the offsets from the host.
                ItemsLaw.PeekAt(rect.X, rect.Y, rect.Width, rect.Height, sz.Width, sz.Height, host.ActualWidth, host.ActualHeight, 8, out hx, out hy);
                // The popup is made once and reused. It is not hit-testable, so it takes no mouse
                // input.
                if (_peek == null) _peek = new Popup { AllowsTransparency = true, PopupAnimation = PopupAnimation.Fade, IsHitTestVisible = false, StaysOpen = true, Placement = PlacementMode.Relative };
                _peek.IsOpen = false;           // reopen so the offset is taken, not the one it last had
                _peek.PlacementTarget = host;
                _peek.Child = card;
                _peek.HorizontalOffset = hx;
                _peek.VerticalOffset = hy;
                _peek.IsOpen = true;
            }
            catch (Exception ex) { Fault.Note("ProjectItemsWindow — the peek did not open", ex); }
        }

        private PeekContent RowPeek(BlockDef def)
        {
            // Row peeks show the item as a whole, under its name.
            var pk = new PeekContent { Title = def.Name };
            var pic = PictureOf(def);
            // With no picture file, the card has no picture frame and keeps only its text lines.
            if (!string.IsNullOrEmpty(pic))
            {
                var img = ImageCache.Get(pic, 600);
                if (img != null)
                {
                    var im = new Image { Source = img, Stretch = Stretch.Uniform, MaxWidth = 240, MaxHeight = 170 };
                    RenderOptions.SetBitmapScalingMode(im, BitmapScalingMode.HighQuality);
                    // The picture sits on a fixed dark backing.
                    pk.Pictures.Add(new Border { Background = new SolidColorBrush(Color.FromRgb(27, 30, 28)), Child = im });
                }
            }
            double qty; string unit;
            // A null variant key reads the whole item's quantity.
            PlacedOf(def, null, out qty, out unit);
            pk.Sub = CatNameOf(def.CategoryId);
            // A zero or negative quantity gives the "not drawn" line, and otherwise Num's text is
            // joined to the unit.
            pk.Placed = qty > 0 ? Num(qty) + " " + unit + " on this project" : "Not drawn on this project yet";
            // Row peeks ask Opens with false and self peeks with true, so the two can name
            // different doors for the same domain.
            pk.Door = "Double-click for its " + ItemsLaw.DoorName(ItemsLaw.Opens(false, DomainOf(def)));

            return pk;
        }

        private PeekContent VariantPeek(BlockDef def, string vk)
        {
            var pk = new PeekContent();
            // The two pictures of the same variant differ only by the boolean flag, and each is
            // 190 by 110.
            pk.Pictures.Add(VariantPicture(def, vk, false, 190, 110));
            pk.Pictures.Add(VariantPicture(def, vk, true, 190, 110));
            var code = CodeOf(def, vk);
            // The title is the code, then a separator, then the variant code; with no code it is
            // the variant code alone.
            pk.Title = (string.IsNullOrEmpty(code) ? "" : code + "  ·  ") + VariantCode.Of(def, vk);
            string size, elev, kind, fin;
            CountEngine.SplitVariantKey(vk, out size, out elev, out kind, out fin);
            // Size words come first, then kind, finish and elevation in that order, which is not
            // the order the key splits them. Blank parts are dropped and colours are joined with "
            // + ".
            var parts = new List<string> { SizeWords(size) };
            foreach (var w in new[] { kind, fin, elev }) if (!string.IsNullOrWhiteSpace(w)) parts.Add(w.Trim());
            var cols = Colours(def, vk);
            if (cols.Count > 0) parts.Add(string.Join(" + ", cols.ConvertAll(x => x.Name).ToArray()));
            pk.Sub = string.Join(" · ", parts.ToArray());
            double qty; string unit;
            PlacedOf(def, vk, out qty, out unit);
            pk.Placed = qty > 0 ? Num(qty) + " " + unit + " placed on this project" : "Not drawn yet";
            pk.Door = "Drawing and Presentation · Double-click for its Variant Card";
            return pk;
        }

        // One CODE FITTING, with the fitting it is, not the item whose code it is. A verb row stands for every fitting of the item, and every drawing of those fittings would peek as the one picture.
        private PeekContent CodePeek(BlockDef def, LightVariant lv)
        {
            var pk = new PeekContent { Pictures = { CodePicture(def, lv, 240, 140) } };
            // The title falls back to the item's name when there is no fitting or the fitting has
            // no code.
            pk.Title = lv == null ? def.Name : (string.IsNullOrEmpty(lv.Code) ? def.Name : lv.Code);
            pk.Sub = lv == null ? "Comes one way: the fitting is its own code" : LightWords(lv);
            double qty; string unit;
            // With no fitting the whole item's quantity is read; otherwise only that fitting's
            // quantity is read, through PlacedOfLight.
            if (lv == null) PlacedOf(def, null, out qty, out unit);
            else PlacedOfLight(def, lv, out qty, out unit);
            pk.Placed = qty > 0 ? Num(qty) + " " + unit + " placed on this project" : "Not drawn yet";
            pk.Door = "Double-click for its Code Card";
            return pk;
        }

        private PeekContent SelfPeek(BlockDef def, CategorySymbol sym)
        {
            var pk = new PeekContent { Pictures = { SelfPicture(def, sym, 240, 140) }, Title = def.Name, Sub = DrawsWords(def, sym, true) };
            double qty; string unit;
            PlacedOf(def, null, out qty, out unit);
            pk.Placed = qty > 0 ? Num(qty) + " " + unit + " placed on this project" : "Not drawn yet";
            pk.Door = "Double-click for its " + ItemsLaw.DoorName(ItemsLaw.Opens(true, DomainOf(def)));

            return pk;
        }

        // Cleared whenever the drawing is counted afresh, or the calculator changed an item, so a quantity is read once per state rather than once per row on every paint.
        private void ForgetPlaced() { _placedCache = null; _codesCache = null; _offCache = null; _rowsCache = null; _variantsCache = null; _codeCtx = null; _codeCtxRead = false; _picCache = null; _propsCache = null; _sizesCache = null; _hayCache = null; _fzSplitCache = null; _readAtStamp = Db.LibraryStamp; }

        // The readings were taken against an older library stamp.
        private bool ReadingsStale()
        {
            // If the stamp cannot be read, the readings count as stale.
            try { return _readAtStamp != Db.LibraryStamp; } catch { return true; }
        }

        // The project's custom codes, read ONCE for the lifetime of the readings.
        private object CodeCtx()
        {
            if (_codeCtxRead) return _codeCtx;
            // The flag is set before loading, so a failed load is not retried, and its null result
            // stands until ForgetPlaced.
            _codeCtxRead = true;
            try { _codeCtx = CalloutPlacer.LoadCodeCtx(); }
            catch (Exception ex) { _codeCtx = null; Fault.Note("ProjectItemsWindow — the project's codes were not read", ex); }
            return _codeCtx;
        }

        // An item's picture, looked up once, and only kept where its file is there.
        private string PictureOf(BlockDef def)
        {
            if (def == null) return null;
            if (_picCache == null) _picCache = new Dictionary<string, string>(StringComparer.Ordinal);
            // An item with a null Id is cached under the empty key.
            var key = def.Id ?? "";
            string p;
            if (_picCache.TryGetValue(key, out p)) return p;
            p = ThumbPeek.BestPicture(def);
            // A path whose file is missing is stored as null, so the lookup is not repeated on
            // every paint.
            if (!string.IsNullOrEmpty(p) && !File.Exists(p)) p = null;
            _picCache[key] = p;
            return p;
        }

        private Dictionary<string, string> PropsOf(string id)
        {
            // An empty id is not cached and gives null.
            if (string.IsNullOrEmpty(id)) return null;
            if (_propsCache == null) _propsCache = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
            Dictionary<string, string> p;
            if (_propsCache.TryGetValue(id, out p)) return p;
            // Whatever Db returns, null included, is cached for this id.
            p = Db.ItemProps(id);
            _propsCache[id] = p;
            return p;
        }

        private List<BlockSize> SizesOf(string id)
        {
            if (_sizesCache == null) _sizesCache = new Dictionary<string, List<BlockSize>>(StringComparer.Ordinal);
            List<BlockSize> l;
            if (_sizesCache.TryGetValue(id ?? "", out l)) return l;
            // A null list from Db is cached as an empty list, so callers can iterate it without a
            // check.
            l = Db.GetBlockSizes(id) ?? new List<BlockSize>();
            _sizesCache[id ?? ""] = l;
            return l;
        }

        // One item's drawn quantities, read once per state: the whole item under the empty key, and each variant under its own.
        private Dictionary<string, Placed> PlacedMapFor(BlockDef def)
        {
            // An item without an Id gets a fresh empty map that is not cached, so it has no
            // whole-item entry.
            if (def == null || string.IsNullOrEmpty(def.Id)) return new Dictionary<string, Placed>();
            if (_placedCache == null) _placedCache = new Dictionary<string, Dictionary<string, Placed>>(StringComparer.Ordinal);
            Dictionary<string, Placed> map;
            if (_placedCache.TryGetValue(def.Id, out map)) return map;
            map = new Dictionary<string, Placed>(StringComparer.Ordinal);
            var whole = new Placed();
            // The whole item lives under the empty key. For example, two rows with variant A and
            // one with no variant give "" three rows and A two.
            map[""] = whole;
            try
            {
                var rows = RowsOfItem(def);
                if (rows != null)
                {
                    foreach (var r in rows)
                    {
                        // Rows with no id are mixed into RowsOfItem's result, so RowIs is what
                        // keeps only this item's rows. Unregistered rows are never counted.
                        if (r == null || !r.Registered || !CountEngine.RowIs(r, def)) continue;
                        whole.Add(r);
                        var vk = CountEngine.VariantKey(r.Variant) ?? "";
                        // A row with no variant key adds to the whole item only.
                        if (vk.Length == 0) continue;
                        Placed cell;
                        if (!map.TryGetValue(vk, out cell)) { cell = new Placed(); map[vk] = cell; }
                        cell.Add(r);
                    }
                }
            }
            catch (Exception ex) { Fault.Note("ProjectItemsWindow — the placed quantities are not known", ex); }
            // The map is cached even after an exception, so a partial count stays until
            // ForgetPlaced.
            _placedCache[def.Id] = map;
            return map;
        }

        // The project's counted rows, indexed by item once, so the grid does not scan every one of them for every tile it paints. Rows with no item go with every item.
        private IEnumerable<CountRow> RowsOfItem(BlockDef def)
        {
            var all = JobOrDrawingRows();
            if (all == null) return null;
            // The index is rebuilt only when JobOrDrawingRows returns a different list instance.
            if (!ReferenceEquals(all, _rowsIndexed))
            {
                _rowsById = new Dictionary<string, List<CountRow>>(StringComparer.Ordinal);
                _rowsNoId = new List<CountRow>();
                foreach (var r in all)
                {
                    if (r == null) continue;
                    if (string.IsNullOrEmpty(r.Id)) { _rowsNoId.Add(r); continue; }
                    List<CountRow> l;
                    if (!_rowsById.TryGetValue(r.Id, out l)) { l = new List<CountRow>(); _rowsById[r.Id] = l; }
                    l.Add(r);
                }
                _rowsIndexed = all;
            }
            // An item with an empty Id gets every row.
            if (string.IsNullOrEmpty(def.Id)) return all;
            List<CountRow> mine;
            _rowsById.TryGetValue(def.Id, out mine);
            if (_rowsNoId.Count == 0) return mine ?? new List<CountRow>();
            // The id-less rows are appended to this item's rows for each item.
            return (mine ?? new List<CountRow>()).Concat(_rowsNoId);
        }

        private Placed PlacedCell(BlockDef def, string variantKey)
        {
            var map = PlacedMapFor(def);
            Placed cell;
            // A variant with no rows gets a fresh empty Placed, which is not stored in the map.
            return map.TryGetValue(variantKey ?? "", out cell) ? cell : new Placed();
        }

        internal bool RunOnTab
        {
            get { return _pane != null && PlacingRibbon.Wanted(_pane); }
        }

        internal bool RolledUp
        {
            get { return _shrunk; }
        }

        private bool WholeOnTab
        {
            // True only while the bar is not shrunk, a run is waiting and the run goes on the tab.
            get { return !_shrunk && RunWaiting && RunOnTab; }
        }

        internal void OpenBar()
        {
            _opened = true;
            Grow();
            // The key is "WayId|TypeKey", with an empty type part when the pane has no type, and
            // it is null without a pane.
            _wholeKey = _pane != null ? _pane.WayId + "|" + (_pane.Type != null ? _pane.Type.Key : "") : null;
            Repaint();
        }

        // One way of drawing as a button: its icon, its name, and a short line after it.
        private Button WayTile(string kind, Verb v, bool on, bool live, string tip, Action click, bool own, string line)
        {
            // The on flag switches the icon, name, line and button to the selected brushes.
            Brush ink = on ? B("HnSelInk") : IconInk;
            var row = new DockPanel { LastChildFill = true };
            var icon = WayIcon(kind, v.Key, ink, 16);
            icon.Margin = new Thickness(0, 0, 8, 0);
            icon.VerticalAlignment = VerticalAlignment.Center;
            DockPanel.SetDock(icon, Dock.Left);
            row.Children.Add(icon);
            var words = new DockPanel { LastChildFill = true, VerticalAlignment = VerticalAlignment.Center };
            var name = new TextBlock { Text = v.Name, FontSize = 12, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center, Foreground = on ? B("HnSelInk") : B("HnInk"), TextTrimming = TextTrimming.CharacterEllipsis };
            // With a line, the name is docked left and the line fills the rest, trimmed with an
            // ellipsis; without one, the name fills the row.
            if (!string.IsNullOrEmpty(line))
            {
                DockPanel.SetDock(name, Dock.Left);
                words.Children.Add(name);
                words.Children.Add(new TextBlock { Text = "  ·  " + line, FontSize = 10.5, VerticalAlignment = VerticalAlignment.Center, Foreground = on ? B("HnSelDim") : B("HnInk3"), TextTrimming = TextTrimming.CharacterEllipsis });
            }
            else words.Children.Add(name);
            row.Children.Add(words);
            var btn = new Button
            {
                Content = row,
                Height = WayTileHeight,
                Margin = new Thickness(0, 0, 6, 6),
                Padding = new Thickness(8, 0, 8, 0),
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                VerticalContentAlignment = VerticalAlignment.Center,
                Style = (Style)FindResource("HnBtnSmall"),
                Background = on ? B("HnSel") : B("HnSunken"),
                BorderBrush = on ? B("HnSelEdge") : B("HnEdge"),
                ToolTip = WayTip(tip, line ?? v.What),
                IsEnabled = live
            };
            // The tip still shows when the tile is disabled because live is false.
            ToolTipService.SetShowOnDisabled(btn, true);
            // The row follows the button's inner width, so the trimmed words end at its edge.
            btn.SizeChanged += (s, e) =>
            {
                // The row width is set only when it differs by more than half a unit, so small
                // layout changes do not reset it again and again.
                var w = btn.ActualWidth - 18;
                if (w > 0 && (double.IsNaN(row.Width) || Math.Abs(row.Width - w) > 0.5)) row.Width = w;
            };
            if (click != null) btn.Click += (s, e) => click();
            return btn;
        }

        // The tip, with the line after it unless the tip already says it.
        internal static string WayTip(string tip, string line)
        {
            tip = (tip ?? "").Trim();
            line = (line ?? "").Trim();
            // Both parts are trimmed first. An empty line, or one already inside the tip, leaves
            // the tip alone; for example, tip "A" and line "B" give "A\nB", and an empty tip gives
            // just "B".
            if (line.Length == 0 || tip.IndexOf(line, StringComparison.Ordinal) >= 0) return tip;
            return tip.Length != 0 ? tip + "\n" + line : line;
        }

        private static SolidColorBrush Frozen(byte r, byte g, byte b)
        {
            var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
            // A frozen brush cannot be changed afterwards, and WPF lets it be shared across
            // threads.
            brush.Freeze();
            return brush;
        }
    }
}
