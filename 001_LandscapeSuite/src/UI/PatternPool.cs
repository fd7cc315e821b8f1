using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using LandscapeSuite.Core;
using LandscapeSuite.Data;
using AcDb = Autodesk.AutoCAD.DatabaseServices;

namespace LandscapeSuite.UI
{
    // The pool body: a search strip over the hatch patterns, one pick at a
    // time. The tiles are built lazily, a page at a time, as the body scrolls.
    internal class PatternPool : DockPanel
    {
        private const int Page = 48;
        private readonly FrameworkElement _res;
        private List<Pick> _cad;                  // the pool, once it's been read
        private bool _autocad;

        // The search is the only way to find a pattern in a pool of 50+.
        private readonly TextBox _find;
        private readonly TextBlock _count;
        private readonly Grid _segHost;
        private readonly ScrollViewer _scroll;
        private readonly StackPanel _body;
        private int _built;
        private WrapPanel _wrap;
        private Pick _sel;
        private int _gen;
        public Action<Pick> Greyer;
        public event Action<Pick> Picked;
        public event Action<Pick> Activated;
        public event Action<Pick> Refused;                 // a greyed pick was tried

        // The library label the header offers — this shelf, or the pool.
        private string _libLabel;
        private readonly double _tileW;

        // AutoCAD's hatch pattern names are cached here for the session, and
        // shared between whichever pools are open.
        private static List<string> _nativeCache;
        private readonly List<Pick> _lib = new List<Pick>();

        public PatternPool(FrameworkElement res, bool showSource, double tileWidth)
        {
            _res = res;
            // Widths of 60 or less fall back to 120, so the worn-by badge, capped at the width
            // less 20, keeps room to show.
            _tileW = tileWidth > 60 ? tileWidth : 120;
            LastChildFill = true;

            var bar = new Border { Height = 34, Background = B("HnStrip"), BorderBrush = B("HnEdge"), BorderThickness = new Thickness(0, 0, 0, 1) };
            DockPanel.SetDock(bar, Dock.Top);
            var inner = new DockPanel { Margin = new Thickness(10, 0, 10, 0), LastChildFill = true };

            // The source switch (library / AutoCAD) is shown only where the
            // host asks for it.
            _segHost = new Grid { Width = 236, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 10, 0),
                Visibility = showSource ? Visibility.Visible : Visibility.Collapsed };
            DockPanel.SetDock(_segHost, Dock.Left);
            inner.Children.Add(_segHost);

            _count = Hn.Number(new TextBlock { FontSize = 10.5, Foreground = B("HnInk3"),
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) });
            DockPanel.SetDock(_count, Dock.Right);
            inner.Children.Add(_count);

            _find = new TextBox { Height = 23, VerticalContentAlignment = VerticalAlignment.Center,
                Background = B("HnSunken"), Foreground = B("HnInk"), BorderBrush = B("HnEdge2"),
                BorderThickness = new Thickness(1), Padding = new Thickness(8, 0, 8, 0),
                FontSize = 11, VerticalAlignment = VerticalAlignment.Center };
            Hn.Placeholder(_res, _find, "Find a pattern by its name, or by what uses it");
            _find.TextChanged += (s, e) => Fill();
            inner.Children.Add(_find);

            bar.Child = inner;
            Children.Add(bar);

            _body = new StackPanel { Margin = new Thickness(7) };
            _scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                PanningMode = PanningMode.VerticalOnly, Background = B("HnSunken"), Content = _body };
            _scroll.ScrollChanged += (s, e) => {
                // Only the rows still pending after the last page need this; the 80-pixel margin
                // starts the next page before the scroll reaches the true bottom, so a steady
                // scroll never stops at an empty edge.
                if (_built < _pending.Count && _scroll.VerticalOffset + _scroll.ViewportHeight >= _scroll.ExtentHeight - 80) AddPage();
            };
            Children.Add(_scroll);

            // The swatch pump stops with the pool, and drops its pending work.
            Unloaded += (s, e) => StopPump();

            // A reattached pool showing AutoCAD's patterns is filled again.
            Loaded += (s, e) => { if (_autocad && _cad != null && _body.Children.Count > 0) Fill(); };

            LoadLibrary();
            Seg();
        }

        // The same brushes the host uses.
        private Brush B(string key) { return Hn.Br(_res, key); }

        // The whole pool, for anything that must look at every row — greying.
        public void ForEachPick(Action<Pick> f)
        {
            if (f == null) return;
            foreach (var t in _lib) f(t);
            if (_cad != null) foreach (var t in _cad) f(t);
        }

        // Re-grey the whole pool after allocation changes elsewhere; a greyed
        // selection is dropped first.
        public void Regrey() { if (_sel != null && _sel.Grey != null) _sel = null; if (_body.Children.Count > 0) Fill(); }

        public Pick Selected { get { return _sel; } }
        public bool FromAutoCad { get { return _autocad; } }
        public bool ShowSource { get { return _segHost.Visibility == Visibility.Visible; } set { _segHost.Visibility = value ? Visibility.Visible : Visibility.Collapsed; } }
        public string Current { get; set; }
        // The id of the symbol the pool opens on, matched before the pattern name.
        public string CurrentId { get; set; }

        // The rows of the current list, with their group headings, in order.
        private readonly List<object> _pending = new List<object>();

        // A tile's AutoCAD swatch is requested when it is built and rendered
        // one at a time on an idle pump.
        private readonly Queue<KeyValuePair<string, Image>> _want = new Queue<KeyValuePair<string, Image>>();

        private void Want(string pattern, Image img)
        {
            // A null pattern is keyed as the empty string, matching the key the pump writes, so
            // lookups and stores stay aligned.
            ImageSource hit = null; lock (_swCache) _swCache.TryGetValue(pattern ?? "", out hit);
            if (hit != null) { img.Source = hit; return; }
            _want.Enqueue(new KeyValuePair<string, Image>(pattern, img));
            if (_pump != null) return;
            // At Background priority with a 30 ms interval, one swatch is rendered per tick, which
            // keeps input and layout ahead of swatch drawing.
            _pump = new DispatcherTimer(DispatcherPriority.Background, Dispatcher) { Interval = TimeSpan.FromMilliseconds(30) };
            _pump.Tick += (s, e) => {
                // An empty queue ends the pump, so a fresh Want starts a new timer rather than
                // leaving an idle one ticking.
                if (_want.Count == 0) { StopPump(); return; }
                var w = _want.Dequeue();
                try {
                    // The cache is read again at render time, because another pool may have drawn
                    // this pattern since the request was queued.
                    ImageSource b = null; lock (_swCache) _swCache.TryGetValue(w.Key ?? "", out b);
                    if (b == null) {
                        string sp = ThumbnailService.RenderHatchSwatch(new CategorySymbol { Id = "pat_" + w.Key, Kind = "hatch", Name = w.Key, HatchPattern = w.Key, HatchScale = 1, HatchAngle = 0 }, "pat_" + w.Key);
                        if (!string.IsNullOrEmpty(sp)) b = ImageCache.Get(sp, 256);
                        if (b != null) lock (_swCache) _swCache[w.Key ?? ""] = b;
                    }
                    if (b != null) w.Value.Source = b;
                } catch { }
            };
            _pump.Start();
        }

        private DispatcherTimer _pump;
        // Stopping the pump clears the queue with it.
        private void StopPump()
        {
            _want.Clear();
            if (_pump != null) { _pump.Stop(); _pump = null; }
        }

        // --- the two sources ---
        public void UsePlantShelf(string label, IList<CategorySymbol> offered,
            IDictionary<string, List<string>> wornBy, ICollection<string> projectOwn)
        {
            _libLabel = string.IsNullOrEmpty(label) ? "This Shelf" : label;
            // The pattern's users, read once for the whole pool. A read failure
            // leaves every tile shown as used by nothing.
            Dictionary<string, List<string>> users = null;
            try { users = Db.HatchPatternUsers(); } catch (Exception ex) { Fault.Note("PatternPool — nothing is shown as used", ex); }
            _lib.Clear();
            foreach (var s in offered ?? new List<CategorySymbol>())
            {
                if (s == null || !s.IsHatch || string.IsNullOrEmpty(s.HatchPattern)) continue;
                List<string> u = null;
                List<string> w = null;
                if (users != null) users.TryGetValue(s.HatchPattern, out u);
                if (wornBy != null && s.Id != null) wornBy.TryGetValue(s.Id, out w);
                _lib.Add(new Pick { Sym = s, Pattern = s.HatchPattern,
                    Name = string.IsNullOrEmpty(s.Name) ? s.HatchPattern : s.Name,
                    Users = u ?? new List<string>(), WornBy = w ?? new List<string>(),
                    Own = projectOwn != null && s.Id != null && projectOwn.Contains(s.Id) });
            }
            _sel = null;
            // Without cached names, _cad is reset to null, and the AutoCAD view reads the patterns
            // again the next time it is shown.
            if (_nativeCache != null) BuildCad(_nativeCache); else _cad = null;
            Seg();
        }

        // The header's library, as the host words it.
        public string LibraryLabel { get { return _libLabel == null ? "Your Library  " + _lib.Count.ToString() : _libLabel + "  " + _lib.Count.ToString("N0", CultureInfo.InvariantCulture); } }

        // The library's own picks, so a caller can reselect from the tree.
        public IList<Pick> LibraryPicks { get { return _lib.AsReadOnly(); } }

        // One predicate splits the library into what is on the project and the rest.
        private bool OnProject(Pick t)
        {
            // The open symbol counts as on the project only for a shelf pool (one with a label),
            // so reopening a shelf shows the current pick under the project heading.
            return t.Users.Count > 0 || t.WornBy.Count > 0 || t.Own
                || (_libLabel != null && t.Sym != null && !string.IsNullOrEmpty(CurrentId)
                    && string.Equals(t.Sym.Id, CurrentId, StringComparison.Ordinal));
        }

        private void LoadLibrary()
        {
            _lib.Clear();
            Dictionary<string, List<string>> users = null;
            // same as UsePlantShelf — the pool then reads as used by nothing
            // rather than failing to show.
            try { users = Db.HatchPatternUsers(); } catch (Exception ex) { Fault.Note("PatternPool — nothing is shown as used", ex); }
            try {
                foreach (var s in Db.GetAllHatchSymbols() ?? new List<CategorySymbol>())
                {
                    if (s == null || string.IsNullOrEmpty(s.HatchPattern)) continue;
                    List<string> u = null;
                    if (users != null) users.TryGetValue(s.HatchPattern, out u);
                    _lib.Add(new Pick { Sym = s, Pattern = s.HatchPattern,
                        Name = string.IsNullOrEmpty(s.Name) ? s.HatchPattern : s.Name,
                        Users = u ?? new List<string>() });
                }
            } catch (Exception ex) { Fault.Note("PatternPool — the hatch pool was not read", ex); }
        }

        private void Seg()
        {
            _segHost.Children.Clear();
            // An ellipsis stands in for the count until AutoCAD's patterns have been read.
            var src = _cad == null ? "…" : _cad.Count.ToString();
            _segHost.Children.Add(Hn.Seg(_res, new[] { LibraryLabel, "From AutoCAD  " + src },
                _autocad ? 1 : 0, i => ShowAutoCad(i == 1)));
        }

        public void ShowAutoCad(bool on)
        {
            // The early return applies only once the body has content, so the first call always
            // fills even when the source is unchanged.
            if (_autocad == on && _body.Children.Count > 0) return;
            _autocad = on;
            _sel = null;
            Seg();
            if (on && _cad == null) BeginCad();
            Fill();
            // Switching source clears the selection, and the host is told with a null pick.
            if (Picked != null) Picked(null);
        }

        // A pool opens by name to a pattern it may already be using.
        public void Open(string current)
        {
            _sel = null;
            Current = current;
            if (_autocad && _cad == null) BeginCad();
            Fill();
        }

        // After a library change, rebuild only the library source — never
        // read AutoCAD's patterns again.
        public void Reload() { LoadLibrary(); if (_nativeCache != null) BuildCad(_nativeCache); Seg(); }

        public void FocusFind() { try { _find.Focus(); } catch { } }

        // The find box matches the name, the pattern and what already uses it.
        private static bool Matches(Pick t, string q)
        {
            if (q.Length == 0) return true;
            if ((t.Name ?? "").IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if ((t.Pattern ?? "").IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            foreach (var u in t.Users) if ((u ?? "").IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            // a hatch already on the project is found by who wears it too
            foreach (var u in t.WornBy) if ((u ?? "").IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        public void Fill()
        {
            var q = (Hn.RealText(_find) ?? "").Trim();
            _body.Children.Clear();
            _pending.Clear();
            _built = 0; _wrap = null;
            // Pending swatch requests point at images from the old list; clearing them here stops
            // the pump from painting bitmaps onto tiles that were just thrown away.
            _want.Clear();                    // a new pool's bitmaps, not the old one's
            int total, matched = 0;
            if (_autocad)
            {
                total = _cad == null ? 0 : _cad.Count;
                if (_cad == null) { _body.Children.Add(Hn.Hint(_res, "Reading AutoCAD's patterns…")); _count.Text = ""; return; }

                // AutoCAD's own stock, less whatever the library already holds
                var novel = _cad.Where(t => Matches(t, q)).ToList();
                matched = novel.Count;
                if (novel.Count > 0) { _pending.Add("NOT IN YOUR LIBRARY YET"); _pending.AddRange(novel); }
            }
            else
            {
                total = _lib.Count;

                var own = _lib.Where(t => OnProject(t) && Matches(t, q)).ToList();
                var rest = _lib.Where(t => !OnProject(t) && Matches(t, q)).ToList();
                matched = own.Count + rest.Count;
                if (own.Count > 0) { _pending.Add("ON THIS PROJECT"); _pending.AddRange(own); }
                // The second heading names the library on its own only when no project heading
                // came before it; otherwise it reads as the rest.
                if (rest.Count > 0) { _pending.Add(_libLabel != null ? (own.Count > 0 ? "THE REST" : _libLabel.ToUpperInvariant()) : (own.Count > 0 ? "THE REST OF YOUR LIBRARY" : "YOUR LIBRARY")); _pending.AddRange(rest); }
            }
            // With no search, only the total is shown; with a search, for example "3 of 57".
            _count.Text = q.Length == 0 ? total.ToString() : matched + " of " + total;

            // Counts are compared after filtering, so a total of zero means the source itself is
            // empty rather than that the search failed.
            if (matched == 0)
            {
                // An empty pool and a search that matched nothing are told apart.
                _body.Children.Add(Hn.Hint(_res, total == 0
                    ? (_autocad ? "Every pattern AutoCAD ships is already in your library." : "The hatch pool is empty. From AutoCAD lists every pattern AutoCAD ships.")
                    : "Nothing matches \"" + q + "\". The search also reads what uses a pattern."));
                return;
            }
            // Grey every row before the selection is restored, or a greyed
            // pattern left selected stays pickable.
            if (Greyer != null)
                foreach (var o in _pending)
                    if (o is Pick) try { Greyer((Pick)o); } catch { }
            // A greyed selection is no selection.
            if (_sel != null && _sel.Grey != null) _sel = null;

            // Reopening settles on the symbol's id first, then on the pattern name.
            if (_sel == null && !string.IsNullOrEmpty(CurrentId))
                foreach (var o in _pending)
                    if (o is Pick && ((Pick)o).Grey == null && ((Pick)o).Sym != null
                        && string.Equals(((Pick)o).Sym.Id, CurrentId, StringComparison.Ordinal)) { _sel = (Pick)o; break; }
            if (_sel == null && !string.IsNullOrEmpty(Current))
                foreach (var o in _pending)
                    if (o is Pick && ((Pick)o).Grey == null && string.Equals(((Pick)o).Pattern, Current, StringComparison.OrdinalIgnoreCase)) { _sel = (Pick)o; break; }
            AddPage();
            if (_sel != null)
            {
                // Build up to whatever page the selection is on, bring it into
                // view, and announce it.
                int idx = _pending.IndexOf(_sel);
                while (idx >= _built && _built < _pending.Count) AddPage();
                var lit = _sel;
                // Queued at Loaded priority so the tile has been laid out before it is scrolled
                // to; the selection is copied so a later change of _sel does not move the view.
                Dispatcher.BeginInvoke((Action)(() => { try { if (lit.Host != null) lit.Host.BringIntoView(); } catch { } }), DispatcherPriority.Loaded);
                if (Picked != null) Picked(_sel);
            }
        }

        // Build Page more tiles. Called for the first page and as the body is
        // scrolled.
        private void AddPage()
        {
            int built = 0;
            while (_built < _pending.Count && built < Page)
            {
                var o = _pending[_built++];
                var divider = o as string;
                if (divider != null)
                {
                    _body.Children.Add(new TextBlock { Text = divider, FontSize = 10, FontWeight = FontWeights.SemiBold,
                        Foreground = B("HnInk3"), Margin = new Thickness(4, _body.Children.Count == 0 ? 2 : 8, 0, 2) });
                    _wrap = new WrapPanel(); _body.Children.Add(_wrap);
                    continue;
                }
                var t = (Pick)o;
                t.Host = MakeTile(t);
                if (_wrap != null) _wrap.Children.Add(t.Host);
                built++;
            }
        }

        // Shared by the library and the AutoCAD pool: a swatch and a name, and
        // a pattern already in use wears the count of symbols using it; a
        // greyed one keeps its swatch and states its reason instead.
        private Border MakeTile(Pick t)
        {
            var layers = new Grid { Height = 60, Background = B("HnShot") };
            layers.Children.Add(new Border { BorderBrush = B("HnEdge"), BorderThickness = new Thickness(1) });
            var img = new Image { Stretch = Stretch.UniformToFill };
            layers.Children.Add(img);
            if (t.FromAutoCad) Want(t.Pattern, img);
            else
            {
                try
                {
                    var sp = ThumbnailService.SymbolThumbCached(t.Sym);
                    if (!string.IsNullOrEmpty(sp) && File.Exists(sp)) img.Source = ImageCache.Get(sp, 192);
                }
                catch (Exception ex) { Fault.Note("PatternPool — a swatch has no picture", ex); }
            }
            if (t.Users.Count > 0)
                layers.Children.Add(new Border { HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(0, 3, 3, 0), Padding = new Thickness(5, 0, 5, 0), CornerRadius = new CornerRadius(8),
                    Background = new SolidColorBrush(Color.FromArgb(204, 31, 31, 31)),
                    Child = new TextBlock { Text = "◆ " + t.Users.Count, FontSize = 9.5, Foreground = B("HnAmber") } });
            // hatches already worn on the project, by who wears them
            if (t.WornBy.Count > 0)
                layers.Children.Add(new Border { HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Bottom,
                    Margin = new Thickness(3, 0, 0, 3), Padding = new Thickness(5, 0, 5, 0), MaxWidth = _tileW - 20, CornerRadius = new CornerRadius(8),
                    Background = new SolidColorBrush(Color.FromArgb(204, 31, 31, 31)),
                    Child = new TextBlock { Text = PlantHatchPick.Badge(t.WornBy), FontSize = 9.5, Foreground = B("HnAmber"), TextTrimming = TextTrimming.CharacterEllipsis } });

            var stack = new StackPanel();
            // Greyed by the owner's rule.
            if (Greyer != null) try { Greyer(t); } catch { }
            // Greyer runs after the page was already greyed in Fill, so tiles built later from a
            // scroll get the owner's current rule too.
            bool off = !string.IsNullOrEmpty(t.Grey);
            if (off) layers.Opacity = 0.35;
            stack.Children.Add(layers);
            stack.Children.Add(new TextBlock { Text = t.Name, FontSize = 10, Margin = new Thickness(0, 4, 0, 0),
                Foreground = off ? B("HnInk3") : B("HnInk2"),
                TextAlignment = TextAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis });
            if (off) stack.Children.Add(new TextBlock { Text = t.Grey, FontSize = 9.5, Foreground = B("HnAmber"),
                TextAlignment = TextAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis });

            bool on = t == _sel;
            var host = new Border { Width = _tileW, Margin = new Thickness(3), Padding = new Thickness(5),
                Background = on ? B("HnSel") : B("HnKeyCell"),
                BorderBrush = on ? B("HnSelEdge") : Brushes.Transparent, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(2),
                // An unclickable tile declares itself one.
                Cursor = off ? Cursors.Arrow : Cursors.Hand,
                ToolTip = off ? t.Pattern + " — " + t.Grey
                    : t.FromAutoCad ? t.Pattern + " — AutoCAD's own; picking it adds it to your library"
                    : t.WornBy.Count > 0 ? t.Pattern + " — " + PlantHatchPick.UsedByWords(t.WornBy) + " already wear" + (t.WornBy.Count == 1 ? "s" : "") + " it on this project"
                    : t.Users.Count > 0 ? t.Pattern + " — " + t.Users.Count + " on this project"
                    : t.Pattern + " — nothing else on this project uses it",
                Child = stack };
            host.MouseLeftButtonUp += (s, e) => Select(t);
            // A double-click picks and activates.
            host.MouseLeftButtonDown += (s, e) => {
                // The first click of a double-click is handled by the button-up handler; this
                // handler only acts from the second click on.
                if (e.ClickCount < 2) return;
                e.Handled = true;
                Select(t);
                // Select returns early for a greyed pick and leaves _sel unchanged, so a
                // double-click on such a tile never fires Activated.
                if (_sel != t) return;    // Select refuses an unclickable one
                if (Activated != null) Activated(t); };
            host.MouseEnter += (s, e) => { if (t != _sel) host.Background = B("HnRowLine"); };
            host.MouseLeave += (s, e) => { if (t != _sel) host.Background = B("HnKeyCell"); };
            return host;
        }

        private void Paint(Pick t, bool on)
        {
            if (t == null || t.Host == null) return;
            t.Host.Background = on ? B("HnSel") : B("HnKeyCell");
            t.Host.BorderBrush = on ? B("HnSelEdge") : Brushes.Transparent;
        }

        public void Select(Pick t)
        {
            // An unclickable pattern is announced, never picked.
            if (t != null && !string.IsNullOrEmpty(t.Grey)) { if (Refused != null) Refused(t); return; }
            if (_sel != null) Paint(_sel, false);
            _sel = t; if (t != null) Paint(t, true);
            if (Picked != null) Picked(t);
        }

        // --- the AutoCAD path ---
        // Everything else AutoCAD ships, minus what the library already holds.
        public static void Forget() { _nativeCache = null; lock (_swCache) _swCache.Clear(); try { PatHatch.Forget(); } catch { } }
        private void BeginCad()
        {
            if (_nativeCache != null) { BuildCad(_nativeCache); return; }
            // First use reads the .pat files off the dispatcher thread.
            // A stale read is dropped when the pool has asked again since.
            var files = LocatePatFiles();
            // Each request takes a new generation; only the newest read may rebuild the pool, so a
            // slow earlier read cannot overwrite a later switch or reload.
            int gen = ++_gen;
            Task.Run(() => {
                var names = ListNativePatterns(files);
                // BeginInvoke can throw once the dispatcher has shut down; the names are then lost
                // rather than failing the worker thread.
                try { Dispatcher.BeginInvoke((Action)(() => {
                    _nativeCache = names;
                    // The names are cached before the generation check, so even a read the pool no
                    // longer wants saves the next pool from reading the .pat files again.
                    if (gen != _gen) return;
                    BuildCad(names); Seg(); Fill();
                }), System.Windows.Threading.DispatcherPriority.Background); } catch { }
            });
        }

        private void BuildCad(List<string> names)
        {
            // The comparison ignores case, so a library pattern named "ansi31" hides AutoCAD's
            // "ANSI31" from the AutoCAD list.
            var have = new HashSet<string>(_lib.Select(t => t.Pattern), StringComparer.OrdinalIgnoreCase);
            _cad = names.Where(n => !have.Contains(n))
                .Select(n => new Pick { Name = n, Pattern = n, FromAutoCad = true }).ToList();
        }

        // AutoCAD's own .pat files, found through its search paths for the
        // working database.
        private static List<string> LocatePatFiles()
        {
            var files = new List<string>();
            // Both files are looked up and each one found is added; a lookup that throws only
            // skips that file.
            foreach (var name in new[] { "acadiso.pat", "acad.pat" })
                try {
                    var db = AcDb.HostApplicationServices.WorkingDatabase;
                    var hit = AcDb.HostApplicationServices.Current.FindFile(name, db, AcDb.FindFileHint.Default);
                    if (!string.IsNullOrEmpty(hit)) files.Add(hit);
                } catch { }
            return files;
        }

        // The pattern names in the given .pat files and the library's own
        // hatch folder, plus SOLID.
        private static List<string> ListNativePatterns(List<string> files)
        {
            // A sorted set ignoring case merges names repeated across acad.pat, acadiso.pat and
            // the hatch folder, and keeps the list in alphabetical order.
            var all = new SortedSet<string>(StringComparer.OrdinalIgnoreCase) { "SOLID" };
            if (files != null)
                foreach (var f in files)
                    try { foreach (var p in HatchImporter.ParsePat(f)) all.Add(p.Name); }
                    catch { }
            try
            {
                string dir = HatchImporter.HatchesDir;
                if (Directory.Exists(dir))
                    foreach (var f in Directory.GetFiles(dir, "*.pat"))
                        try { foreach (var p in HatchImporter.ParsePat(f)) all.Add(p.Name); }
                        catch { }
            }
            catch { }
            // When no pattern file can be read, start from AutoCAD's shipped
            // names rather than presenting an empty pool.
            if (all.Count <= 1)
                foreach (var b in new[] { "ANSI31", "ANSI32", "ANSI33", "ANSI34", "ANSI35", "ANSI36", "ANSI37", "ANSI38", "AR-B816", "AR-B88", "AR-BRELM", "AR-BRSTD", "AR-CONC", "AR-HBONE", "AR-PARQ1", "AR-RROOF", "AR-RSHKE", "AR-SAND", "BRICK", "CROSS", "DASH", "DOLMIT", "DOTS", "EARTH", "FLEX", "GRASS", "GRAVEL", "HEX", "HONEY", "LINE", "MUDST", "NET", "NET3", "PLAST", "SACNCR", "SQUARE", "STARS", "STEEL", "SWAMP", "TRIANG", "ZIGZAG" })
                    all.Add(b);
            return all.ToList();
        }

        // Rendered AutoCAD swatches, by pattern name, for the session.
        private static readonly Dictionary<string, ImageSource> _swCache = new Dictionary<string, ImageSource>(StringComparer.OrdinalIgnoreCase);

        // The shelf a new hatch is kept on: the library's top-level Softscape
        // category, or null when there is none.
        private static Category PoolCategory()
        {
            foreach (var c in Db.Library.Categories() ?? new List<Category>())
                if (c != null && c.ParentId == null && string.Equals(c.Name, "Softscape", StringComparison.OrdinalIgnoreCase)) return c;
            return null;
        }

        // The library's symbol for a pattern; one the library does not hold
        // yet is added to the Softscape shelf.
        public static CategorySymbol JoinLibrary(string pattern, bool plantPool = false)
        {
            if (string.IsNullOrEmpty(pattern)) return null;
            var cat = PoolCategory();
            // A plant pool only matches hatches on the Softscape shelf; other pools match any
            // hatch symbol in the library.
            var symbols = plantPool && cat != null
                ? Db.GetCategorySymbols(cat.Id) : Db.GetAllHatchSymbols();
            foreach (var s in symbols ?? new List<CategorySymbol>())
                if (s != null && (!plantPool || s.IsHatch)
                        && string.Equals(s.HatchPattern, pattern, StringComparison.OrdinalIgnoreCase)) return s;
            // Throw rather than return null: a null hatch symbol is not a hatch.
            if (cat == null) throw new InvalidOperationException("the library has no Softscape shelf to keep hatches on");
            // The new symbol is named after its pattern, at scale 1 and angle 0, on the ByLayer
            // colour.
            var id = Db.AddCategoryHatch(cat.Id, pattern, null, pattern, 1, 0, "ByLayer", null);
            if (string.IsNullOrEmpty(id)) throw new InvalidOperationException("the library did not keep it (no row was written)");
            var made = Db.Library.Symbol(id);
            if (made == null) throw new InvalidOperationException("it was written to the library but could not be read back");
            // A swatch that fails to draw does not undo the add; the symbol is still returned.
            try { ThumbnailService.EnsureSymbolThumb(made); }
            catch (Exception ex) { Fault.Note("PatternPool — the new hatch's swatch was not drawn", ex); }
            return made;
        }

        // The hatch a symbol wears into a plant, before any pick: the picked
        // pattern in its slot, layered with whatever the plant already wears
        // in the other slot. A swatch saved with no scale is a size of 1.
        public static HatchStage WearStage(string pattern, double allocScale, double angle, int slot, IEnumerable<AllocatedHatch> others)
        {
            return WearStage(pattern, allocScale, angle, slot, others, 0);
        }

        // The picked pattern carries its transparency into its layer.
        public static HatchStage WearStage(string pattern, double allocScale, double angle, int slot, IEnumerable<AllocatedHatch> others, int transparency)
        {
            var wear = new HatchStage { Interactive = false, CaptionMmPerU = HatchScale.AllocMmPerU };
            wear.Quiet = true;
            // A scale of zero or below is treated as 1 before conversion.
            var picked = new HatchStage.Layer { Pattern = pattern, Scale = HatchScale.AllocFromU(allocScale > 0 ? allocScale : 1), Angle = angle, Transparency = transparency };
            HatchStage.Layer under = null;
            HatchStage.Layer over = null;
            if (others != null)
                foreach (var h in others)
                {
                    if (h == null || string.IsNullOrEmpty(h.Pattern) || h.Slot == slot) continue;
                    // Only slots 0 and 1 are layered; any other slot is ignored, and a pattern in
                    // the picked slot itself is replaced by the pick.
                    if (h.Slot != 0 && h.Slot != 1) continue;
                    var layer = new HatchStage.Layer { Pattern = h.Pattern, Scale = HatchScale.AllocFromU(h.Scale), Angle = h.Angle,
                        Color = h.Color, Transparency = h.Transparency, OriginX = h.OriginX, OriginY = h.OriginY };
                    if (h.Slot == 0) under = layer; else over = layer;
                }
            // Slot 1 is drawn over whatever is in slot 0; slot 0 goes beneath whatever is in slot
            // 1.
            if (slot == 1)
            {
                if (under != null) wear.Layers.Add(under);
                wear.Layers.Add(picked);
            }
            else
            {
                wear.Layers.Add(picked);
                // For slots other than 0 and 1 the pick is drawn alone.
                if (over != null && slot == 0) wear.Layers.Add(over);
            }
            return wear;
        }

        // One pattern in the pool, from the library or from AutoCAD.
        public class Pick
        {
            public string Name;
            public string Pattern;
            public CategorySymbol Sym;
            public bool FromAutoCad;
            public bool Own;
            /// <summary>
            /// Any non-empty text greys the pick and is shown as the reason; null or empty leaves
            /// it pickable.
            /// </summary>
            public string Grey;
            /// <summary>
            /// Set when its tile is built; it keeps the tile from the last build, so pages not yet
            /// built have none.
            /// </summary>
            internal Border Host;
            public List<string> Users = new List<string>();
            public List<string> WornBy = new List<string>();
        }
    }
}
