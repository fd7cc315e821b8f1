/*
 * Draws the small way icons, words the way hints, keeps this window's per-machine seat, and
 * filters the current tab's items through section chips. The seat covers the window's place, the
 * held ways, the size picks and each tab's pick. RestoreSeat reads each part through SeatGet and
 * Unpack into the window's dictionaries, then seats the kept tab's pick through ApplyTabPlace.
 * SaveSeat writes the same parts back through Pack and SeatSet in the layout RestoreSeat expects.
 * BuildChips builds one chip per section head found among the tab's items. PressChip changes
 * _chipOf for the tab, drops a pick the new chip no longer shows, and repaints.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Placing;
using LandscapeSuite.Data;
using WpfColor = System.Windows.Media.Color;
using WpfRect = System.Windows.Rect;
using WpfButton = System.Windows.Controls.Button;
using WpfMouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;

namespace LandscapeSuite.UI
{
    public partial class ProjectItemsWindow : Window
    {
        // one way's icon, drawn as shapes on a 16 canvas and scaled to px.
        // kind "hard" draws heavier lines and courses, "piece" draws pieces.
        internal static FrameworkElement WayIcon(string kind, string key, Brush ink, double px)
        {
            // Every shape below is placed in this 16 by 16 space; the Viewbox at the end scales
            // the whole canvas to the asked size.
            var c = new Canvas { Width = 16, Height = 16 };
            // St adds an outline of width w and Fl adds a solid shape, both painted in the one ink
            // brush.
            Action<Geometry, double> St = (g, w) => c.Children.Add(new System.Windows.Shapes.Path { Data = g, Stroke = ink, StrokeThickness = w });
            Action<Geometry> Fl = g => c.Children.Add(new System.Windows.Shapes.Path { Data = g, Fill = ink });
            // C is a circle of radius r centred at (x, y); P parses path markup such as "M1,12
            // C5,4 11,4 15,12".
            Func<double, double, double, Geometry> C = (x, y, r) => new EllipseGeometry(new Point(x, y), r, r);
            Func<string, Geometry> P = s => Geometry.Parse(s);
            // Keys are compared lower-cased, so "Path" and "path" draw alike; a null key becomes
            // "" and falls to the default sketch.
            bool H = kind == Hard, Pc = kind == "piece";
            switch ((key ?? "").ToLowerInvariant())
            {
                case "place":
                    // A piece shows a 10 by 4 bar with a short stem above it; anything else shows
                    // a ring of radius 5 with a centre dot.
                    if (Pc) { St(new RectangleGeometry(new Rect(3, 6, 10, 4)), 1); St(P("M8,2 V5"), 1); }
                    else { St(C(8, 8, 5), 1); Fl(C(8, 8, 1)); }
                    break;
                case "path":
                case "line":
                    // The curve runs from (1,12) to (15,12); the hard kind draws it 2 wide instead
                    // of 1.
                    St(P("M1,12 C5,4 11,4 15,12"), H ? 2 : 1);
                    // Pieces sit as three small bars along the curve, other light kinds as three
                    // dots, and the hard kind draws the bare curve.
                    if (Pc) { Fl(new RectangleGeometry(new Rect(2, 8, 3, 2))); Fl(new RectangleGeometry(new Rect(7, 5, 3, 2))); Fl(new RectangleGeometry(new Rect(12, 8, 3, 2))); }
                    else if (!H) { Fl(C(3, 9, 1.3)); Fl(C(8, 6, 1.3)); Fl(C(13, 9, 1.3)); }
                    break;
                case "fill":
                case "area":
                case "lay":
                    St(new RectangleGeometry(new Rect(2, 2, 12, 12)), 1);
                    // Two course lines at y 6 and 10 with joints at x 6, 10, 6 give a staggered
                    // bond inside the square.
                    if (H) St(P("M2,6 H14 M2,10 H14 M6,2 V6 M10,6 V10 M6,10 V14"), 0.6);
                    else { Fl(C(5.5, 5.5, 1)); Fl(C(10.5, 5.5, 1)); Fl(C(5.5, 10.5, 1)); Fl(C(10.5, 10.5, 1)); }
                    break;
                case "edge":
                    // A square with corner radius 3, with dots on its left, right and top sides.
                    St(new RectangleGeometry(new Rect(3, 3, 10, 10), 3, 3), 1);
                    Fl(C(3, 8, 1.3)); Fl(C(13, 8, 1.3)); Fl(C(8, 3, 1.3));
                    break;
                case "clump":
                    St(C(6, 6, 2.5), 1); St(C(11, 7, 2.5), 1); St(C(8, 11.5, 2.5), 1);
                    break;
                case "hedge":
                    St(P("M1,6 H15 M1,10 H15"), 1);
                    St(P("M3,6 V10 M6,6 V10 M9,6 V10 M12,6 V10"), 0.7);
                    break;
                case "sect":
                case "section":
                    St(P("M1,5 H15 M1,8 H15 M1,11 H15"), 1);
                    St(P("M1,14 H15"), 2);
                    break;
                case "areaedge":
                    St(new RectangleGeometry(new Rect(3, 3, 10, 10)), 0.7);
                    St(P("M1,15 H15 M15,15 V1"), 2);
                    break;
                case "onwall":
                    St(new RectangleGeometry(new Rect(1, 10, 14, 4)), 1);
                    St(P("M3,10 V3 M8,10 V3 M13,10 V3 M3,5 H13"), 1);
                    break;
                case "border":
                    // A thin outer square and a heavy inner square, joined by short ticks on all
                    // four sides.
                    St(new RectangleGeometry(new Rect(1.5, 1.5, 13, 13)), 0.6); St(new RectangleGeometry(new Rect(3.5, 3.5, 9, 9)), 2);
                    St(P("M6,2 V5 M10,2 V5 M6,11 V14 M10,11 V14 M2,6 H5 M2,10 H5 M11,6 H14 M11,10 H14"), 0.6);
                    break;
                default:
                    // Any key not listed above gets a diagonal line with a dot at each end.
                    St(P("M2,12 L14,4"), 1); Fl(C(2, 12, 1.3)); Fl(C(14, 4, 1.3));
                    break;
            }
            // Uniform stretch keeps the icon square; for example, px 24 scales every coordinate by
            // 1.5.
            return new Viewbox { Width = px, Height = px, Child = c, Stretch = Stretch.Uniform };
        }

        // three across
        internal static int TileColumns() => 3;

        // the way's hint: on the tab the ways stay live and keep their
        // settings on the ribbon; otherwise the item kind's own hint
        private string WaysLine(BlockDef def, Verb armed)
        {
            // On the tab this text is the same for every item and every armed way.
            if (WholeOnTab)
                return "The ways stay live: another way pressed mid-run is that way's command, and the tab turns to it (Placing · Fill an Area …). Nothing of the way's settings is here: one home, the ribbon.";
            // A Hard item takes its hint from PlacingKinds, chosen by whether it is a run.
            if (ItemKind(def) == Hard) return PlacingKinds.HardHint(HardIsRun(def));
            string held = null;
            // noWay is true when there is no item, the item's id has no held way in _verb, or the
            // held way is empty; a null id is looked up as "".
            bool noWay = def == null || !_verb.TryGetValue(def.Id ?? "", out held) || string.IsNullOrEmpty(held);
            // With no way armed the key passes as null.
            return PlacingTab.WaysHint(ItemKind(def), armed?.Key, noWay);
        }

        // the one line that says the drawing is running — only for the item
        // the pane drew
        private string RunningLine(BlockDef def, Verb v)
        {
            // only the registered steered way has a run to name, and only
            // for the item that holds it
            if (!WholeOnTab || def == null || _pane.Type == null) return null;
            // Both the item id and the way key must match the pane's; the key comparison ignores
            // case, so "Fill" matches "fill".
            if (def.Id != _pane.Type.ItemId || !string.Equals(v.Key, _pane.WayId, StringComparison.OrdinalIgnoreCase)) return null;
            return "running · its settings on the ribbon";
        }

        // whether this item is the one the pane is drawing
        private bool DrawingNow(BlockDef def) => def != null && WholeOnTab && _pane.Type != null && def.Id == _pane.Type.ItemId;

        // this window's seat settings, kept per machine
        private static string SeatKey(string what)
        {
            // MachineName failing or giving null falls back to "seat", so every key still has a
            // host part.
            string host;
            try { host = Environment.MachineName ?? "seat"; }
            catch { host = "seat"; }
            // For example, the place on a machine named HOST is kept under "seat_pi.HOST.place",
            // so each machine keeps its own seat.
            return "seat_pi." + host + "." + what;
        }

        private static string SeatGet(string what)
        {
            // A read failure is noted and gives null, which callers treat as nothing kept.
            try { return Db.GetSetting(SeatKey(what)); }
            catch (Exception ex) { Fault.Note("ProjectItemsWindow — the seat's " + what + " was not read", ex); return null; }
        }

        private static void SeatSet(string what, string value)
        {
            // A null value is stored as "" so the setting is still written.
            try { Db.SetSettingIfChanged(SeatKey(what), value ?? ""); }
            catch (Exception ex) { Fault.Note("ProjectItemsWindow — the seat's " + what + " was not kept", ex); }
        }

        /// <summary>
        /// Entries become "key=value" joined by ";", with empty keys dropped and null values
        /// written as ""; for example, a value "x;y" under key "a" gives "a=x%3By".
        /// </summary>
        private static string Pack(IEnumerable<KeyValuePair<string, string>> kvs) =>
            string.Join(";", kvs.Where(kv => !string.IsNullOrEmpty(kv.Key)).Select(kv => Esc(kv.Key) + "=" + Esc(kv.Value ?? "")).ToArray());

        private static Dictionary<string, string> Unpack(string s)
        {
            // Keys compare ordinally, so "Way" and "way" stay apart.
            var d = new Dictionary<string, string>(StringComparer.Ordinal);
            if (string.IsNullOrEmpty(s)) return d;
            // Splitting on every ";" is sound because Esc turns any ";" inside a key or value into
            // "%3B".
            foreach (var pair in s.Split(new[] { ';' }))
            {
                int i = pair.IndexOf('=');
                // The split is at the first "="; a pair with no "=" or with an empty key is
                // skipped, and a repeated key keeps its last value.
                if (i > 0) d[Unesc(pair.Substring(0, i))] = Unesc(pair.Substring(i + 1));
            }
            return d;
        }

        // % escaped first so it round-trips
        private static string Esc(string s) => (s ?? "").Replace("%", "%25").Replace(";", "%3B").Replace("=", "%3D").Replace("|", "%7C");
        /// <summary>
        /// Undone in reverse order with %25 last, so an escaped literal "%3B" (stored as "%253B")
        /// comes back as "%3B" and not as ";".
        /// </summary>
        private static string Unesc(string s) => (s ?? "").Replace("%7C", "|").Replace("%3D", "=").Replace("%3B", ";").Replace("%25", "%");

        /// <summary>
        /// The place and the picks are restored in separate try blocks, so a failure in one does
        /// not stop the other.
        /// </summary>
        private void RestoreSeat()
        {
            try
            {
                var wa = SystemParameters.WorkArea;
                // NaN in L and T means no usable kept place; width and height start from the
                // window's current size.
                double L = double.NaN, T = double.NaN, W = Width, H = Height;
                // read as the invariant numbers they were written as
                var f = (SeatGet("place") ?? "").Split(',');
                // The place must be exactly four invariant numbers; if any fails to parse, L stays
                // NaN and the window is centred. Kept sizes are raised to the minimum size.
                if (f.Length == 4 && double.TryParse(f[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var l))
                {
                    if (double.TryParse(f[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var t)
                        && double.TryParse(f[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var w)
                        && double.TryParse(f[3], NumberStyles.Float, CultureInfo.InvariantCulture, out var hgt))
                    { L = l; T = t; W = Math.Max(MinWidth, w); H = Math.Max(MinHeight, hgt); }
                }
                // a seat on a screen still attached stays there; one off the
                // virtual screen comes back centred on the work area
                var vl = SystemParameters.VirtualScreenLeft;
                var vt = SystemParameters.VirtualScreenTop;
                var vr = vl + SystemParameters.VirtualScreenWidth;
                var vb = vt + SystemParameters.VirtualScreenHeight;
                // The size is capped to the virtual screen before the place is tested, so a
                // centred window never starts wider than all screens.
                W = Math.Min(W, SystemParameters.VirtualScreenWidth);
                H = Math.Min(H, SystemParameters.VirtualScreenHeight);
                // At least 80 px of width must lie across the virtual screen, the top must not be
                // above it, and the top must be 40 px or more above its bottom. Example: with
                // screens spanning 0 to 1920 and a kept left of 1900, 1980 > 1920, so the window
                // is centred.
                if (double.IsNaN(L) || L + 80 > vr || L + W - 80 < vl || T < vt || T + 40 > vb)
                { L = wa.Left + (wa.Width - W) / 2; T = wa.Top + (wa.Height - H) / 2; }
                Left = L; Top = T; Width = W; Height = H;
            }
            catch (Exception ex) { Fault.Note("ProjectItemsWindow — the window's place was not restored", ex); }
            // the held ways, sizes and each tab's pick back too
            try
            {
                // Kept entries are merged into the dictionaries, overwriting any entry under the
                // same key.
                foreach (var kv in Unpack(SeatGet("ways"))) _verb[kv.Key] = kv.Value;   // the way, per card
                foreach (var kv in Unpack(SeatGet("sizes"))) _sizePick[kv.Key] = kv.Value;
                foreach (var kv in Unpack(SeatGet("fzsizes"))) _fzPick[kv.Key] = kv.Value;
                foreach (var kv in Unpack(SeatGet("picks")))
                {
                    // Each pick is "item|sub", each part escaped again inside the packed value, so
                    // the split happens after Unpack and each part is unescaped on its own.
                    var x = (kv.Value ?? "").Split('|');
                    _tabPlace[kv.Key] = new LandscapeSuite.Core.ItemsLaw.TabPlace { ItemId = x.Length > 0 ? Unesc(x[0]) : null, Sub = x.Length > 1 && x[1].Length > 0 ? Unesc(x[1]) : null };
                }
                var tab = SeatGet("tab");
                // The tab is switched only when one was kept, and then its pick is seated.
                if (!string.IsNullOrEmpty(tab)) { _tab = tab; ApplyTabPlace(tab); }
            }
            catch (Exception ex) { Fault.Note("ProjectItemsWindow — the picks were not restored", ex); }
        }

        // the tab's kept pick seated as the current pick; its sub goes back
        // to the hard variant or the light variant by the item's domain
        private void ApplyTabPlace(string tab)
        {
            // With no kept pick for the tab, or one without an item id, the current pick is left
            // as it was; a null tab is looked up as "".
            if (!_tabPlace.TryGetValue(tab ?? "", out var back) || back == null || string.IsNullOrEmpty(back.ItemId)) return;
            _pickId = back.ItemId;
            _picks.Set(back.ItemId);
            // Both sub picks are cleared first, so only the one that matches the item's domain is
            // set.
            _pickVk = null; _pickLightId = null;
            if (string.IsNullOrEmpty(back.Sub)) return;
            try
            {
                // The item is looked up among the job's blocks to learn its domain; an item no
                // longer there gives a null domain and its sub is dropped.
                var def = JobBlocks().FirstOrDefault(b => b.Id == back.ItemId);
                var dom = def == null ? null : DomainOf(def);
                // Only the Hard and Light domains take the sub back; any other domain drops it.
                if (dom == Hard) _pickVk = back.Sub; else if (dom == Light) _pickLightId = back.Sub;
            }
            catch (Exception ex) { Fault.Note("ProjectItemsWindow — a kept pick was not read back", ex); }
        }

        private void SaveSeat()
        {
            try
            {
                // A maximised or minimised window keeps its normal bounds through RestoreBounds,
                // so the next opening starts at its normal size.
                var r = WindowState == WindowState.Normal ? new Rect(Left, Top, Width, Height) : RestoreBounds;
                if (!r.IsEmpty && r.Width > 0 && r.Height > 0)
                {
                    // written invariant, the way RestoreSeat reads them
                    var inv = CultureInfo.InvariantCulture;
                    // The "0" format writes whole numbers; for example, a width of 100.6 is kept
                    // as 101.
                    SeatSet("place", r.Left.ToString("0", inv) + "," + r.Top.ToString("0", inv) + "," + r.Width.ToString("0", inv) + "," + r.Height.ToString("0", inv));
                }
                // KeepTabPlace runs before the picks are packed, so anything it records in
                // _tabPlace is written below.
                KeepTabPlace();
                SeatSet("tab", _tab ?? "");
                // Picks without an item id are skipped; an empty sub is written as "item|", which
                // RestoreSeat reads back as a null sub.
                SeatSet("picks", Pack(_tabPlace.Where(kv => kv.Value != null && !string.IsNullOrEmpty(kv.Value.ItemId)).Select(kv => new KeyValuePair<string, string>(kv.Key, Esc(kv.Value.ItemId) + "|" + Esc(kv.Value.Sub ?? "")))));
                // held ways and size picks, 200 each at most
                SeatSet("ways", Pack(_verb.Take(200)));
                SeatSet("sizes", Pack(_sizePick.Where(kv => !string.IsNullOrEmpty(kv.Value)).Take(200)));
                SeatSet("fzsizes", Pack(_fzPick.Where(kv => !string.IsNullOrEmpty(kv.Value)).Take(200)));
            }
            catch (Exception ex) { Fault.Note("ProjectItemsWindow — the seat was not kept", ex); }
        }

        // --- section chips ------------------------------------------------

        // the library the current tab shows
        private string TabLibrary() => Libraries.OfRoot(TabName());

        // the Site shelf head an item files under, or null off the Site library
        internal string SiteHeadOfItem(BlockDef def)
        {
            // Null when there is no item or the categories are not loaded.
            if (def == null || _cats == null) return null;
            if (Libraries.OfCategory(def.CategoryId, _cats) != "site") return null;
            return Libraries.SiteHeadOfShelf(_cats.FirstOrDefault(c => c.Id == def.CategoryId));
        }

        /// <summary>
        /// The tab's chosen head, or "All" when there is no tab, no entry for it, or an empty
        /// entry; it never returns an empty string.
        /// </summary>
        private string Chip() =>
            !string.IsNullOrEmpty(_tab) && _chipOf.TryGetValue(_tab, out var c) && !string.IsNullOrEmpty(c) ? c : "All";

        private bool ChipOn() => Chip() != "All";

        /// <summary>The section heads an item files under — the variant's
        /// head for a Hard item, the key word's head for a Site item (or the
        /// shelf's head when it has no variants), the category otherwise.</summary>
        internal List<string> SectionsOf(BlockDef def)
        {
            var heads = new List<string>();
            if (def == null) return heads;
            // An item whose category names no library takes the current tab's library.
            var lib = Libraries.OfCategory(def.CategoryId, _cats);
            if (lib.Length == 0) lib = TabLibrary();
            try
            {
                // One head per variant, so two variants with the same head add it twice.
                if (lib == "hard")
                    foreach (var k in VariantsOf(def))
                        heads.Add(Libraries.HardHead(LandscapeSuite.Core.HardKind.OfVariant(def.Id, k)));
                else if (lib == "site")
                {
                    var cat = _cats.FirstOrDefault(c => c.Id == def.CategoryId);
                    foreach (var k in VariantsOf(def))
                        heads.Add(Libraries.SiteHead(LandscapeSuite.Core.HardKind.KeyWord(k), cat));
                    // A Site item with no variants falls back to its shelf's head; "Not Set Yet"
                    // is left out, so such an item has no heads.
                    if (heads.Count == 0)
                    {
                        var fam = Libraries.SiteHeadOfShelf(cat);
                        if (fam != "Not Set Yet") heads.Add(fam);
                    }
                }
                else heads.Add(CatNameOf(def.CategoryId));
            }
            catch (Exception ex) { Fault.Note("ProjectItemsWindow — an item's sections were not read; it shows under All only", ex); }
            return heads;
        }

        private string SectionOfVariant(BlockDef def, string vk)
        {
            // Other libraries give "", which never equals a chip head, so under a chip their
            // variants always go to otherUses.
            var lib = Libraries.OfCategory(def?.CategoryId, _cats);
            if (lib == "hard") return Libraries.HardHead(LandscapeSuite.Core.HardKind.OfVariant(def.Id, vk));
            if (lib == "site") return Libraries.SiteHead(LandscapeSuite.Core.HardKind.KeyWord(vk), _cats.FirstOrDefault(c => c.Id == def.CategoryId));
            return "";
        }

        /// <summary>Does an item file under the chip at all.</summary>
        private bool PassesChip(BlockDef def)
        {
            // With no chip chosen, or no item, everything passes.
            if (!ChipOn() || def == null) return true;
            return Libraries.Keeps(Chip(), SectionsOf(def));
        }

        /// <summary>Under a chip, only the chip's variants are kept; the
        /// rest are named in otherUses.</summary>
        private List<string> ChipVariants(BlockDef def, List<string> keys, out List<string> otherUses)
        {
            otherUses = new List<string>();
            // With no chip the same keys list is returned as is, and otherUses stays empty.
            if (!ChipOn() || def == null || keys == null) return keys;
            var mine = Chip();
            var keep = new List<string>();
            foreach (var vk in keys)
            {
                if (SectionOfVariant(def, vk) == mine) keep.Add(vk);
                else
                {
                    // a variant placed as something else names that use,
                    // otherwise its own section
                    var other = LandscapeSuite.Core.HardKind.PlacedAs(def.Id, vk);
                    // A variant outside the chip is named by what it is placed as, when HardKind
                    // gives that, or else by its own section.
                    otherUses.Add(string.IsNullOrEmpty(other) ? SectionOfVariant(def, vk) : other);
                }
            }
            return keep;
        }

        private void BuildChips(List<BlockDef> blocks)
        {
            // Before the chip controls exist there is nothing to build.
            if (ChipBar == null || ChipRow == null) return;
            ChipBar.Children.Clear();
            var items = (blocks ?? new List<BlockDef>()).Where(b => TabOf(b) == _tab).ToList();
            // A tab with no items hides the chip row.
            if (items.Count == 0) { ChipRow.Visibility = Visibility.Collapsed; return; }
            ChipRow.Visibility = Visibility.Visible;
            // a library without heads of its own gets the shelves' names
            var lib = TabLibrary();
            List<string> siblings = null;
            // A library with no heads of its own gets its shelves' names as chips, each name once,
            // ordered ignoring case.
            if (!Libraries.HasHeads(lib))
                siblings = items.Select(b => CatNameOf(b.CategoryId))
                    .Distinct().OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
            var chips = Libraries.Chips(lib, items.Select(b => (IList<string>)SectionsOf(b)), siblings);
            // A chosen chip no longer among the chips is cleared before the loop, so the filter
            // falls back to All and no chip shows as on.
            if (ChipOn() && !chips.Any(c2 => c2.Head == Chip())) _chipOf.Remove(_tab); // no stranded chip
            foreach (var chip in chips)
            {
                // A copy per pass, so each chip's click handler uses its own head.
                var tip = chip;
                bool on = Chip() == tip.Head;
                var right = new StackPanel { Orientation = Orientation.Horizontal };
                right.Children.Add(new TextBlock
                {
                    Text = tip.Head, FontSize = 11, VerticalAlignment = VerticalAlignment.Center,
                    Foreground = on ? Brushes.White : (tip.Amber ? B("HnAmber") : B("HnInk2")),
                    FontWeight = on ? FontWeights.SemiBold : FontWeights.Normal
                });
                // The All chip shows no count.
                if (tip.Head != "All")
                    right.Children.Add(new TextBlock
                    {
                        Text = tip.Count.ToString(), FontSize = 10, Margin = new Thickness(6, 0, 0, 0),
                        Opacity = 0.8, VerticalAlignment = VerticalAlignment.Center,
                        Foreground = on ? Brushes.White : (tip.Amber ? B("HnAmber") : B("HnInk3"))
                    });
                var chipCard = new Border
                {
                    Height = 22, Padding = new Thickness(10, 0, 10, 0), Margin = new Thickness(0, 0, 4, 0),
                    CornerRadius = new CornerRadius(11), BorderThickness = new Thickness(1), Cursor = System.Windows.Input.Cursors.Hand,
                    Background = on ? B("HnSel") : B("HnPanel"),
                    BorderBrush = on ? B("HnSelEdge") : (tip.Amber ? B("HnAmber") : B("HnEdge")),
                    VerticalAlignment = VerticalAlignment.Center, Child = right,
                    ToolTip = tip.Head == "All" ? "Every item on this tab, by shelf"
                        : tip.Head == "Not Set Yet" ? "Items with no Application chosen yet: choose one on its card"
                        : "Only what has a " + tip.Head + " variant, and only those variants on the right"
                };
                // Marking the click handled keeps it from bubbling further up once the chip has
                // taken it.
                chipCard.MouseLeftButtonUp += (s, e) => { e.Handled = true; PressChip(tip.Head); };
                ChipBar.Children.Add(chipCard);
            }
        }

        private void PressChip(string head)
        {
            // With no current tab a press does nothing.
            if (string.IsNullOrEmpty(_tab)) return;
            // Pressing All, or pressing the chip already on, clears the tab's chip; any other head
            // becomes the tab's chip.
            if (head == "All" || Chip() == head) _chipOf.Remove(_tab); else _chipOf[_tab] = head;
            var held = Picked();
            // A picked item the new chip hides is dropped with its subs; a kept item loses only a
            // Hard variant whose section is not the chip.
            if (held != null && !PassesChip(held)) { _pickId = null; _pickVk = null; _pickLightId = null; _picks.Clear(); }
            else if (held != null && _pickVk != null && ChipOn() && SectionOfVariant(held, _pickVk) != Chip()) _pickVk = null;
            _scrollAt["left"] = 0; // a different chip is a different list: open at the top
            Repaint();
        }

        private string ChipCountLine(List<BlockDef> blocks)
        {
            int total = blocks?.Count ?? 0;
            // With no chip the count covers every block passed in; for example, 1 gives "1 item"
            // and 3 gives "3 items".
            if (!ChipOn()) return total + (total == 1 ? " item" : " items");
            var tabItems = (blocks ?? new List<BlockDef>()).Where(b => TabOf(b) == _tab).ToList();
            // Under a chip only the tab's items count: those that pass the chip against the tab's
            // total.
            return Libraries.CountLine(Chip(), tabItems.Count(b => PassesChip(b)), tabItems.Count);
        }
    }
}
