/*
 * Loads a furniture piece's stored fields, sizes and photographs into window state, then builds
 * the window's header and left column from that state. Fields come through P from the _props map
 * filled in Load, so Load has to run before anything renders. Library-wide facts (makers, their
 * finishes and twin pieces) and the names on the current shelf are read once and cached on first
 * use. Render rebuilds every region and either scrolls the right column to the top or restores its
 * offset; Live rebuilds only the regions that describe the piece, so a field being typed in keeps
 * its cursor and text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Shapes;
using LandscapeSuite.Core;
using LandscapeSuite.Data;
using Core = LandscapeSuite.Core;

namespace LandscapeSuite.UI
{
    public partial class AssemblerWindow : Window
    {
        /// <summary>
        /// Each database read is wrapped on its own, so a failed read is noted through Fault.Note
        /// and the piece opens with that part empty instead of not opening at all.
        /// </summary>
        private void Load()
        {
            // A key that comes back more than once keeps the later value.
            try { foreach (var p in Db.GetBlockProps(_def.Id)) _props[p.Key] = p.Value; }
            catch (Exception ex) { Fault.Note("AssemblerWindow — the piece opens without its fields", ex); }

            _name = _def.Name ?? "";
            _desc = _def.Description ?? "";
            // A blank or all-space brand falls back to YourOwn; otherwise the trimmed brand is
            // kept, so "  X " becomes "X".
            _maker = P("brand").Trim().Length > 0 ? P("brand").Trim() : YourOwn;
            _type = P("product_type");
            _mat = P("material");
            _notes = P("install_notes");
            _page = P("page_url");
            _sheet = P("datasheet_url");
            foreach (string f in Core.FurnitureFinishes.Split(P("finish_own"))) _own.Add(f);

            List<BlockSize> rows;
            try { rows = Db.LibraryBlockSizes(_def.Id) ?? new List<BlockSize>(); }
            catch (Exception ex) { Fault.Note("AssemblerWindow — the piece opens without its sizes", ex); rows = new List<BlockSize>(); }
            List<string> inherited;
            // FromRows turns the stored rows into sizes for this shelf and hands back, through
            // inherited, the finishes those rows carry; they are appended to _fins.
            _sizes = Core.FurnitureAssembler.FromRows(rows, ShelfName(), out inherited);
            _fins.AddRange(inherited);
            // With no rows, or a failed read, one fresh size is added. Sel indexes _sizes directly
            // and would throw on an empty list.
            if (_sizes.Count == 0) _sizes.Add(Core.FurnitureAssembler.NewSize(ShelfName()));

            var paths = new List<string>();
            try
            {
                // The piece's main photo goes first so that it lands in slot 0, which RenderShot
                // and the Essentials count treat as the piece photograph.
                if (!string.IsNullOrEmpty(_def.PhotoPath)) paths.Add(_def.PhotoPath);
                // Extra photos are kept only if no path already in the list matches ignoring case,
                // so "A.jpg" and "a.JPG" count once.
                foreach (string p in Db.GetBlockPhotos(_def.Id))
                    if (!paths.Any(x => string.Equals(x, p, StringComparison.OrdinalIgnoreCase))) paths.Add(p);
            }
            catch (Exception ex) { Fault.Note("AssemblerWindow — the piece opens without its photographs", ex); }
            // Paths fill the slots by position and any overflow goes to _photoExtra; with four
            // slots and six paths, the fifth and sixth become extras.
            for (int i = 0; i < paths.Count; i++)
            {
                if (i < PhotoSlots.Length) _photos[i] = paths[i];
                else _photoExtra.Add(paths[i]);
            }
        }

        /// <summary>
        /// A missing key or a stored null both read as "", so callers can Trim or Split the result
        /// without a null check.
        /// </summary>
        private string P(string key) { string v; _props.TryGetValue(key, out v); return v ?? ""; }
        private Brush B(string key) { return Hn.Br(this, key); }

        // ---------- theme ----------
        private static Brush Hex(string hex)
        {
            // A string that ColorConverter cannot parse gives Gray instead of an exception; a
            // parsed brush is frozen so it cannot be changed afterwards.
            try
            {
                var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
                b.Freeze();
                return b;
            }
            catch { return Brushes.Gray; }
        }

        // ---------- model ----------
        private bool Advanced { get { return _mode == "adv"; } }
        /// <summary>
        /// An out-of-range _sel is written back as 0 before indexing, so later reads of _sel agree
        /// with the size returned. _sizes must not be empty.
        /// </summary>
        private Core.AsmSize Sel() { if (_sel < 0 || _sel >= _sizes.Count) _sel = 0; return _sizes[_sel]; }

        private Category FurnRoot()
        {
            // The Furniture root is the first parentless category whose name Domain.FromRoot maps
            // to "furn"; with none, null is returned and Shelves comes back empty.
            return _cats.FirstOrDefault(c => c != null && string.IsNullOrEmpty(c.ParentId) && Core.Domain.FromRoot(c.Name) == "furn");
        }
        private List<Category> Shelves()
        {
            Category root = FurnRoot();
            if (root == null) return new List<Category>();
            // Shelves are sorted by Sort, and ties are broken by name.
            return _cats.Where(c => c != null && c.ParentId == root.Id).OrderBy(c => c.Sort).ThenBy(c => c.Name).ToList();
        }
        // A piece keeps its shelf. One put at Furniture itself goes on the first shelf.
        private string FirstShelf(string categoryId)
        {
            // An id that is already a shelf is kept. Any other id, the root included, goes to the
            // first shelf when one exists; with no shelves the id comes back unchanged.
            List<Category> shelves = Shelves();
            if (!string.IsNullOrEmpty(categoryId) && shelves.Any(s => s.Id == categoryId)) return categoryId;
            Category root = FurnRoot();
            if (root != null && categoryId == root.Id && shelves.Count > 0) return shelves[0].Id;
            return shelves.Count > 0 ? shelves[0].Id : categoryId;
        }
        private string ShelfName()
        {
            Category c = _cats.FirstOrDefault(x => x != null && x.Id == _shelfId);
            // An unknown or missing shelf id shows as "Furniture".
            return c == null ? "Furniture" : TitleWords(c.Name);
        }
        /// <summary>
        /// Only lowercase word starts are raised, and "and" and "of" stay lowercase unless first,
        /// so "tables and chairs of oak" becomes "Tables and Chairs of Oak". Splitting on single
        /// spaces keeps the empty pieces left by doubled spaces, so joining restores the spacing.
        /// </summary>
        private static string TitleWords(string s)
        {
            if (string.IsNullOrEmpty(s)) return s ?? "";
            string[] w = s.Split(' ');
            for (int i = 0; i < w.Length; i++)
                if (w[i].Length > 0 && char.IsLower(w[i][0]) && (i == 0 || (w[i] != "and" && w[i] != "of")))
                    w[i] = char.ToUpperInvariant(w[i][0]) + w[i].Substring(1);
            return string.Join(" ", w);
        }
        private Core.AsmShelfStart Start() { return Core.FurnitureAssembler.StartFor(ShelfName()); }

        // ---------- library ----------
        private void ReadLibrary()
        {
            // _makerFins is assigned before the try, so it also marks the read as done. A failed
            // read is not retried and leaves empty collections behind.
            if (_makerFins != null) return;
            _makerFins = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            _twins = new List<Core.AsmTwin>();
            try
            {
                // Only pieces on a furniture shelf or on the Furniture root itself take part; a
                // null CategoryId is matched as "".
                var shelves = new HashSet<string>(Shelves().Select(s => s.Id), StringComparer.Ordinal);
                Category fr = FurnRoot();
                if (fr != null) shelves.Add(fr.Id);
                List<BlockDef> blocks = Db.GetAllBlocks().Where(b => b != null && shelves.Contains(b.CategoryId ?? "")).ToList();
                Dictionary<string, string[]> facts = Db.PieceMakerFacts();
                var names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                var makerOf = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (BlockDef b in blocks)
                {
                    names[b.Id] = b.Name;
                    string[] f;
                    // f[0] holds the maker and f[1] the finishes text. A piece with no facts or a
                    // blank maker still gives its name to the twin search.
                    if (!facts.TryGetValue(b.Id, out f)) continue;
                    string maker = (f[0] ?? "").Trim();
                    if (maker.Length == 0) continue;
                    makerOf[b.Id] = maker;
                    List<string> list;
                    if (!_makerFins.TryGetValue(maker, out list)) { list = new List<string>(); _makerFins[maker] = list; }
                    // Finishes are merged per maker, and a spelling already present ignoring case
                    // is not added again.
                    foreach (string fin in Core.FurnitureFinishes.Split(f[1]))
                        if (!list.Any(x => string.Equals(x, fin, StringComparison.OrdinalIgnoreCase))) list.Add(fin);
                }
                _twins = Core.FurnitureAssembler.TwinsFrom(Db.AllBlockSizesByCard(), names, makerOf);
            }
            catch (Exception ex) { Fault.Note("AssemblerWindow — the library's makers and twins were not read", ex); }
        }

        /// <summary>
        /// YourOwn comes first, then library makers in case-insensitive order. A maker on this
        /// piece that the library lacks is placed at position 1 so it stays selectable.
        /// </summary>
        private List<string> Makers()
        {
            ReadLibrary();
            var list = new List<string> { YourOwn };
            list.AddRange(_makerFins.Keys.OrderBy(k => k, StringComparer.OrdinalIgnoreCase));
            if (_maker != YourOwn && !list.Contains(_maker)) list.Insert(1, _maker);
            return list;
        }

        /// <summary>
        /// Finishes are gathered in this order: the saved list (library pieces only), the maker's
        /// library finishes, the piece's own finishes, then the working list. The first spelling
        /// wins ignoring case, and blanks are skipped.
        /// </summary>
        private List<string> FinList()
        {
            ReadLibrary();
            var list = new List<string>();
            // A piece in the library keeps exactly what it has got. A new one starts empty.
            Action<string> add = delegate (string f)
            {
                if (!string.IsNullOrEmpty(f) && !list.Any(x => string.Equals(x, f, StringComparison.OrdinalIgnoreCase))) list.Add(f);
            };
            if (!IsNew) foreach (string f in Core.FurnitureFinishes.Split(P("finish"))) add(f);
            List<string> byMaker;
            if (_maker != YourOwn && _makerFins.TryGetValue(_maker, out byMaker)) foreach (string f in byMaker) add(f);
            foreach (string f in _own) add(f);
            foreach (string f in _fins) add(f);
            return list;
        }
        private bool IsOwn(string f) { return _own.Any(x => string.Equals(x, f, StringComparison.OrdinalIgnoreCase)); }

        // ---------- the rules ----------
        private List<string> NamesOnShelf()
        {
            // The result is cached and read again only after _shelfNames is set back to null. A
            // failed read caches an empty list.
            if (_shelfNames != null) return _shelfNames;
            try { _shelfNames = Db.GetAllBlocks().Where(b => b != null && b.CategoryId == _shelfId).Select(b => b.Name).ToList(); }
            catch (Exception ex) { Fault.Note("AssemblerWindow — the shelf's names were not read", ex); _shelfNames = new List<string>(); }
            return _shelfNames;
        }
        private bool NameOk(out string line)
        {
            // Whether the name is acceptable comes from FurnitureAssembler.NameOk, with the
            // shelf's existing names and whether the piece is new; line receives the message to
            // show.
            return Core.FurnitureAssembler.NameOk(_name, ShelfName(), NamesOnShelf(), IsNew, out line);
        }
        // ---------- sections ----------
        // The order a person works through.
        private List<string[]> Secs()
        {
            // This order drives Back and Next stepping, and SecName looks titles up here.
            return new List<string[]>
            {
                new[] { "ess", "The Essentials" },
                new[] { "sizes", "Its Sizes" },
                new[] { "fin", "Finishes and Codes" },
                new[] { "photo", "Photographs" },
                new[] { "parts", "Parts" }
            };
        }
        private string SecName(string id)
        {
            // An unknown id gives "" as its title.
            var s = Secs().FirstOrDefault(x => x[0] == id);
            return s == null ? "" : s[1];
        }

        private int Variants() { return Core.FurnitureAssembler.Variants(_sizes, _fins); }

        // What a section holds.
        private string Count(string sec, bool filledWord)
        {
            // The Essentials count treats "maker" and "shape" as always filled and the photo as
            // filled only when slot 0 is set. With a shelf and a name but no photo, Basics shows
            // "4 of 5"; Advanced adds six more fields, for 11 in all.
            switch (sec)
            {
                case "ess":
                    List<string> fields = new List<string> { _shelfId, _name, "maker", "shape" };
                    fields.Add(_photos.ContainsKey(0) ? "photo" : "");
                    if (Advanced) fields.AddRange(new[] { _desc, _type, _mat, _notes, _page, _sheet });
                    return fields.Count(x => !string.IsNullOrWhiteSpace(x)) + " of " + fields.Count + (filledWord ? " Filled" : "");
                case "sizes": return _sizes.Count + (_sizes.Count == 1 ? " size" : " sizes");
                case "fin":
                    // Empty entries in _fins are not counted.
                    int f = _fins.Count(x => x.Length > 0);
                    return f == 0 ? "none" : f + (f == 1 ? " finish" : " finishes");
                case "photo": return _photos.Count + " of 4";
                case "parts": return PartsCount();
            }
            return "";
        }

        private void Go(string sec)
        {
            // A null or unchanged section does nothing. Otherwise any open picker and the last
            // message are dropped before the rebuild scrolls to the top.
            if (sec == null || sec == _sec) return;
            _sec = sec;
            _picker = null;
            _said = null;
            Render(true);
            if (sec == "parts") Guide("parts");
        }
        private void Back_Click(object sender, RoutedEventArgs e) { Step(-1); }
        private void Next_Click(object sender, RoutedEventArgs e) { Step(1); }
        private void Step(int d)
        {
            var ids = Secs().Select(s => s[0]).ToList();
            // An unknown current section is treated as just past the end, so Back lands on the
            // last section and Next does nothing. From "ess", Back gives -1 and is ignored.
            int i = ids.IndexOf(_sec);
            if (i < 0) i = ids.Count;
            i += d;
            if (i >= 0 && i < ids.Count) Go(ids[i]);
        }

        private void Render(bool toTop)
        {
            // A pointer is not down, so nothing scrolls — this keeps it on a field box
            // that was clicked, at a tweak button, or on an autocomplete list.
            double keep = RightScroll.VerticalOffset;
            RenderHead();
            RenderLeft();
            RenderRight();
            RenderFoot();
            if (toTop) RightScroll.ScrollToTop();
            else Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded,
                (Action)(() => RightScroll.ScrollToVerticalOffset(keep)));
        }

        // What is being looked at changes on its own, and the field being typed in
        // must keep the cursor and what has been typed. So only the parts that
        // describe the piece are re-made. The middle is re-made in LiveRight.
        private void Live()
        {
            RenderHead();
            RenderShot();
            RenderNames();
            RenderRail();
            RenderFoot();
            LiveRight();
        }

        // ---------- head ----------
        private void RenderHead()
        {
            // The window title comes from AssemblerDoors.Title, given the door and the current
            // name.
            Title = Core.AssemblerDoors.Title(_door, _name);
            TierText.Text = IsNew ? "New Piece" : "Library";
            TierChip.Background = IsNew ? B("HnOk") : B("HnSunken");
            TierText.Foreground = IsNew ? Hex("#111111") : B("HnInk2");
            ShelfText.Text = "Furniture ▸ " + ShelfName();
            string nm = _name.Trim();
            HeadName.Text = nm.Length > 0 ? nm : "New piece, not named yet";
            HeadName.Foreground = nm.Length > 0 ? B("HnInk") : B("HnInkOff");
            // A real name is shown in Consolas; the placeholder is shown in Segoe UI.
            HeadName.FontFamily = nm.Length > 0 ? new FontFamily("Consolas") : new FontFamily("Segoe UI");

            ModeCap.Text = "";
            ModeHost.Children.Clear();
            var cap = new TextBlock { Text = "Typed In", FontSize = 10.5, Foreground = B("HnInk3"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) };
            SetG(cap, "unit");
            ModeHost.Children.Add(cap);
            // The second button's -1 margin overlaps the shared border. Raising the selected
            // button's z-index keeps its highlighted edge on top.
            foreach (string u in new[] { "mm", "m" })
            {
                string uu = u;
                bool on = _unit == uu;
                var b = new Button
                {
                    Content = uu, Style = (Style)FindResource("PeSeg"), Height = 20, FontSize = 11, Margin = new Thickness(uu == "m" ? -1 : 0, 0, 0, 0),
                    Background = on ? B("HnSel") : B("HnHeader"), BorderBrush = on ? B("HnSelEdge") : B("HnEdge2"), Foreground = on ? B("HnSelInk") : B("HnInk2")
                };
                SetG(b, "unit");
                if (on) Panel.SetZIndex(b, 1);
                // A unit change re-renders while keeping the scroll position, then shows the guide
                // for units.
                b.Click += delegate { _unit = uu; Render(false); Guide("unit"); };
                ModeHost.Children.Add(b);
            }
            ModeHost.Children.Add(new Rectangle { Width = 1, Height = 16, Margin = new Thickness(8, 0, 8, 0), Fill = B("HnDivider") });
            foreach (string m in new[] { "basics", "adv" })
            {
                string which = m;
                bool on = _mode == which;
                var b = new Button
                {
                    Content = which == "basics" ? "Basics" : "Advanced", Style = (Style)FindResource("PeSeg"), Height = 20, FontSize = 11,
                    Margin = new Thickness(which == "adv" ? -1 : 0, 0, 0, 0),
                    Background = on ? B("HnSel") : B("HnHeader"), BorderBrush = on ? B("HnSelEdge") : B("HnEdge2"), Foreground = on ? B("HnSelInk") : B("HnInk2")
                };
                SetG(b, "mode");
                if (on) Panel.SetZIndex(b, 1);
                // A mode change re-renders in place. Advanced also widens the Essentials count.
                b.Click += delegate { _mode = which; Render(false); Guide("mode"); };
                ModeHost.Children.Add(b);
            }
        }

        // ---------- left column ----------
        // The picture of what is being worked on and the names of it. It stays on
        // every section.
        private void RenderLeft()
        {
            // The three boxes are made anew on each call. RenderShot, RenderNames and RenderRail
            // return early while their box is null, so Live before the first RenderLeft skips
            // them.
            LeftCol.Children.Clear();
            _shotBox = new Border { Height = 150, Margin = new Thickness(0, 0, 0, 8), BorderBrush = B("HnEdge"), BorderThickness = new Thickness(1) };
            SetG(_shotBox, "view");
            _namesBox = new StackPanel { Margin = new Thickness(2, 0, 2, 8) };
            _railBox = new StackPanel();
            SetG(_railBox, "rail");
            LeftCol.Children.Add(_shotBox);
            LeftCol.Children.Add(_namesBox);
            LeftCol.Children.Add(_railBox);
            var ch = new TextBlock { FontSize = 10.5, Foreground = B("HnInk3"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4, 8, 4, 0), LineHeight = 16 };
            ch.Inlines.Add(new Run("Alt+1–9") { Foreground = B("HnInk2"), FontWeight = FontWeights.SemiBold });
            ch.Inlines.Add(new Run(" sections · "));
            ch.Inlines.Add(new Run("Esc") { Foreground = B("HnInk2"), FontWeight = FontWeights.SemiBold });
            ch.Inlines.Add(new Run(" closes a picker · "));
            ch.Inlines.Add(new Run("Ctrl+S") { Foreground = B("HnInk2"), FontWeight = FontWeights.SemiBold });
            ch.Inlines.Add(new Run(" saves"));
            LeftCol.Children.Add(ch);
            RenderShot();
            RenderNames();
            RenderRail();
        }

        private void RenderShot()
        {
            if (_shotBox == null) return;
            Core.AsmSize cur = Sel();
            var grid = new Grid();
            // Photo view shows slot 0, or a prompt when PhotoImage gives nothing for that path.
            if (_view == "photo")
            {
                string src;
                _photos.TryGetValue(0, out src);
                var img = PhotoImage(src);
                if (img != null) grid.Children.Add(new Border { Background = Hex("#1B1E1C"), Child = img });
                else grid.Children.Add(new TextBlock { Text = "＋ Piece Photograph\nClick, paste, or drop a file", FontSize = 11, Foreground = B("HnInk3"), TextAlignment = TextAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center });
            }
            else
            {
                // The drawing is made from the selected size's geometry in the current unit.
                grid.Children.Add(MadeShapeView.Draw(this, Core.FurnitureShapes.Geometry(cur.Spec), 230, 148, 0, 24, 2.2, true, _unit));
            }
            Border badge = new Border
            {
                Background = Hex("#CC1F1F1F"), Padding = new Thickness(5, 1, 5, 1),
                HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(4),
                Child = new TextBlock
                {
                    Text = _view == "photo" ? "Piece" : ("Size " + (_sel + 1) + " of " + _sizes.Count + " · " + Core.FurnitureAssembler.Label(cur, ShelfName())),
                    FontSize = 10, Foreground = B("HnInk2")
                }
            };
            grid.Children.Add(badge);
            // Sits on the corner so the dimension lines keep the whole middle of the picture.
            var seg = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(4) };
            foreach (string v in new[] { "draw", "photo" })
            {
                string vv = v;
                bool on = _view == vv;
                var b = new Button
                {
                    Content = vv == "draw" ? "Drawing" : "Photo", Style = (Style)FindResource("PeSeg"), Height = 18, FontSize = 10,
                    Padding = new Thickness(6, 0, 6, 0),
                    Background = on ? B("HnSel") : B("HnHeader"), Foreground = on ? B("HnSelInk") : B("HnInk2"), BorderBrush = on ? B("HnSelEdge") : B("HnEdge2")
                };
                // Switching view redraws only the picture, not the whole window.
                b.Click += delegate { _view = vv; RenderShot(); Guide("view"); };
                seg.Children.Add(b);
            }
            grid.Children.Add(seg);
            _shotBox.Child = grid;
        }

        private void RenderNames()
        {
            if (_namesBox == null) return;
            _namesBox.Children.Clear();
            string nm = _name.Trim();
            _namesBox.Children.Add(new TextBlock
            {
                Text = nm.Length > 0 ? nm : "New piece, not named yet", FontSize = nm.Length > 0 ? 13 : 12,
                FontFamily = nm.Length > 0 ? new FontFamily("Consolas") : new FontFamily("Segoe UI"),
                Foreground = nm.Length > 0 ? B("HnSelInk") : B("HnInkOff"), TextWrapping = TextWrapping.Wrap
            });
            _namesBox.Children.Add(new TextBlock { Text = ShelfName() + " · " + _maker, FontSize = 12, Foreground = B("HnInk2"), TextWrapping = TextWrapping.Wrap });
            int v = Variants();
            // The last line joins the seat line of the selected size with the variant count from
            // Variants, written as "1 variant" or "N variants".
            _namesBox.Children.Add(new TextBlock { Text = Core.FurnitureAssembler.SeatLine(Sel()) + " · " + v + (v == 1 ? " variant" : " variants"), FontSize = 11, Foreground = B("HnInk3"), TextWrapping = TextWrapping.Wrap });
        }
    }
}
