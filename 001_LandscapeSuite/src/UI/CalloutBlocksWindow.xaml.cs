using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using LandscapeSuite.Core;
using LandscapeSuite.Data;
using LandscapeSuite.Drawing;

namespace LandscapeSuite.UI
{
    /// <summary>
    /// <para>
    /// Bubble Blocks is one place for the bubble at a time. The wall on the left is every
    /// bubble in the library grouped by what it carries; the page on the right is the one
    /// selected bubble: its picture, who wears it, its name and its file. What the picture
    /// shows is the bubble's own master: the preview traces that master's segments and writes
    /// the bubble's attributes at their own points and heights, each captioned with its tag,
    /// and one that will not trace says so instead of showing a guess.
    /// </para>
    /// <para>
    /// What a bubble carries and its traced master are cached per bubble id; whatever changes
    /// a bubble clears its own entries through <see cref="Forget"/>.
    /// </para>
    /// </summary>
    public partial class CalloutBlocksWindow : Window
    {
        static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

        /// <summary>The drawing's ink and paper, passed to the size line under the preview.</summary>
        internal InkPaper Paper { get; set; }

        static readonly Brush PvBub = Frozen(217, 221, 226);
        static readonly Brush PvCode = Frozen(230, 230, 230);
        static readonly Brush PvLit = Frozen(143, 193, 255);
        static readonly Brush PvLitT = Frozen(207, 224, 244);
        static readonly Brush PvTxt = Frozen(154, 163, 173);
        static readonly Brush PvDim = Frozen(75, 82, 90);
        static readonly Brush SwBg = Frozen(29, 29, 29);
        static readonly Brush SwEdge = Frozen(58, 58, 58);
        static readonly Brush SwOn = Frozen(47, 92, 143);
        static readonly Brush SwInk = Frozen(166, 166, 166);
        static readonly Brush Ok = Frozen(111, 174, 114);
        static readonly Brush WchOnBg = Frozen(34, 50, 74);
        static readonly Brush WchOnEdge = Frozen(72, 128, 188);
        static readonly Brush WchInk = Frozen(110, 110, 110);
        static readonly FontFamily Mono = new FontFamily("Consolas");

        const double KeyW = 136;

        static Brush Frozen(byte r, byte g, byte b)
        {
            var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
            brush.Freeze();
            return brush;
        }

        // The tag text height in mm; NaN until it is read from the placement settings.
        public double TextMm { get; set; } = double.NaN;
        /// <summary>A bubble chosen from somewhere else. Showing the library with one already picked keeps a picker you leave from losing your place in it.</summary>
        public string SelectId { get; set; }

        /// <summary>The selected bubble's id, or null for none.</summary>
        internal string Picked { get { return _cur == null ? null : _cur.Id; } }
        internal string PickedAttr { get { return _pickAttr; } }

        // The library, sorted by group, then by name.
        readonly List<Vm> _all = new List<Vm>();
        string _find = "";

        Vm _cur;          // The selected bubble; null for none.
        CalloutLibrary.BubbleShape _shape; // The selected bubble's traced master.
        bool _ask;        // Removing needs a second look before anything is deleted
        string _pickAttr; // The attribute being asked about; null for none.
        string _shown;    // What the guide last said about, so the same place is not restated
        Canvas _layer;    // What the picture is drawn on: one layer, emptied and redrawn
        TextBox _nameBox;

        // The attribute tags read from each bubble's dwg. Cached per bubble, so a pick or the
        // wall's groupings are not a re-read; whatever changes a bubble clears its own line.
        readonly Dictionary<string, List<string>> _tagsOf = new Dictionary<string, List<string>>(StringComparer.Ordinal);

        // The master traced from each bubble's own dwg, so the preview shows the picture the
        // design holds. A bubble nobody can trace is kept as null and the preview says so.
        readonly Dictionary<string, CalloutLibrary.BubbleShape> _shapeOf = new Dictionary<string, CalloutLibrary.BubbleShape>(StringComparer.Ordinal);

        List<string> TagsOf(CalloutBlock cb)
        {
            List<string> tags;
            // Each bubble's dwg is read once and kept only for it.
            if (_tagsOf.TryGetValue(cb.Id, out tags)) return tags;
            // A tag read that throws or gives null is stored as an empty list, so a bad dwg is not
            // reopened on every pick and callers never get null.
            try { tags = CalloutLibrary.GetAttributeTags(cb.SourceRelPath); } catch { tags = null; }
            if (tags == null) tags = new List<string>();
            _tagsOf[cb.Id] = tags;
            return tags;
        }

        // The picture of a bubble, read once per bubble until Forget clears it.
        CalloutLibrary.BubbleShape ShapeOf(Vm v)
        {
            CalloutLibrary.BubbleShape s;
            if (_shapeOf.TryGetValue(v.Id, out s)) return s;
            // A failed trace is cached as null too; the preview then says the master could not be
            // drawn rather than retrying each paint.
            try { s = CalloutLibrary.ReadShape(v.SourceRelPath, v.CodeAttr, v.QtyAttr); } catch { s = null; }
            _shapeOf[v.Id] = s;
            return s;
        }

        // Whatever changes a bubble's attributes or its file forgets what it carried. One id is
        // enough, since that is all this window can change at a time.
        void Forget(string id)
        {
            // A null or empty id has no cache line, so there is nothing to forget.
            if (string.IsNullOrEmpty(id)) return;
            _tagsOf.Remove(id);
            _shapeOf.Remove(id);
        }

        public CalloutBlocksWindow()
        {
            var perf = Perf.Watch("bubble library open");
            InitializeComponent();
            // Owning the window by the AutoCAD main window keeps it above the drawing; outside
            // AutoCAD this throws and the window goes on unowned.
            try { var h = new System.Windows.Interop.WindowInteropHelper(this); h.Owner = Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow.Handle; }
            catch { }
            Hn.FitScreen(this);

            // Each control names its line in the guide.
            PwKit.SetG(FindFrame, "bb-find"); PwKit.SetG(SuiteBtn, "bb-suite"); PwKit.SetG(FileBtn, "bb-file"); PwKit.SetG(DrawingBtn, "bb-drawing");
            PwKit.SetG(ListPane, "bb-wall"); PwKit.SetG(Pic, "bb-pic"); PwKit.SetG(CloseBtn, "bb-close");
            // Hovering names what is under the pointer; one already said about is not restated,
            // and leaving the window takes the guide back to its opening line.
            PreviewMouseMove += (s, e) =>
            {
                string k = PwKit.KeyOf(e.OriginalSource as DependencyObject, this);
                // A key is restated only when it changes, so moving within one control does not
                // rewrite the guide on every mouse move.
                if (k != null && k != _shown) Guide(k);
            };
            MouseLeave += (s, e) => Guide(null);
            // Focus from the keyboard always restates the guide, so tabbing back to the same
            // control still names it.
            PreviewGotKeyboardFocus += (s, e) => { string k = PwKit.KeyOf(e.NewFocus as DependencyObject, this); if (k != null) Guide(k); };

            Loaded += (s, e) =>
            {
                // TextMm stays NaN only when no caller set it; then it is read from the placement
                // settings, and a zero, negative or unread size becomes 2.5 mm.
                if (double.IsNaN(TextMm))
                {
                    try { var pr = CalloutPlacer.LoadPrefs(); TextMm = pr.SizeMm > 0 ? pr.SizeMm : 2.5; }
                    catch { TextMm = 2.5; }
                }
                if (Paper == null) Paper = InkPaper.Read();
                Reload(SelectId);
                Guide(null);
                // The bubble count is worded for one or many: 1 bubble, 2 bubbles.
                Say(_all.Count == 0
                    ? "No bubbles yet: bring one in with From a File or From the Drawing"
                    : _all.Count + " bubble" + (_all.Count == 1 ? "" : "s") + " in the library · each act here is kept at once", false);
            };

            NeverGrow.Hold(this);
            perf.Dispose();
        }

        /// <summary>Sets the guide line for a key; an extra message goes to the foot line, with the state dot amber when it reads as a refusal.</summary>
        void Guide(string key, string extra = null)
        {
            try
            {
                // The foot line goes amber when the message holds one of the refusal words below.
                if (extra != null) Say(extra, Refusal(extra));
                _shown = key;
                GuideLine.Text = BubbleLook.Words(key);
            }
            catch (System.Exception ex) { Fault.Note("CalloutBlocksWindow.Guide", ex); }
        }

        /// <summary>Points the guide at a control by its key.</summary>
        internal void PointAt(string key) { Guide(key); }

        void Say(string text, bool amber)
        {
            FootLine.Text = text ?? "";
            StateDot.Fill = amber ? PwKit.Amber : Ok;
        }
        static bool Refusal(string s)
        {
            if (string.IsNullOrEmpty(s)) return false;
            // A match anywhere in the text counts, ignoring case, so "taken" or "already" inside
            // an ordinary sentence also turns the dot amber.
            foreach (string w in new[] { "could not", "cannot", "not available", "Nothing was", "taken", "empty", "is not one", "already" })
                if (s.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        void Reload(string selectId)
        {
            _all.Clear();
            // Who wears what is read once, before the dwgs are walked.
            Dictionary<string, List<string>> worn = null;
            try
            {
                string coord = null;
                // Without a chosen coordinate bubble, coord stays null and it is still passed on.
                try { var c = Db.ChosenCoordBubble(); if (c != null) coord = c.Id; } catch { }
                worn = BubbleKinds.WornBy(Db.ChosenBubblesByKind(), coord);
            }
            catch (System.Exception ex) { Fault.Note("CalloutBlocksWindow.Reload — who wears what was not read", ex); }
            try
            {
                foreach (var cb in Db.GetCalloutBlocks())
                {
                    // Null entries from the database are skipped rather than shown as empty tiles.
                    if (cb == null) continue;
                    var v = new Vm
                    {
                        Id = cb.Id, Name = cb.Name, SourceRelPath = cb.SourceRelPath, ThumbPath = cb.ThumbPath,
                        CodeAttr = cb.CodeAttr, QtyAttr = cb.QtyAttr, EastAttr = cb.EastAttr, NorthAttr = cb.NorthAttr, IsCoord = cb.IsCoordBubble
                    };
                    v.Tags = TagsOf(cb);
                    AuditRules.ResolveTagRoles(v.Tags, cb.CodeAttr, cb.QtyAttr, out v.CodeTag, out v.QtyTag);
                    v.HasCode = v.CodeTag != null; v.HasQty = v.QtyTag != null;
                    v.Group = BubbleLook.GroupOf(v.HasCode, v.HasQty, v.IsCoord);
                    List<string> w;
                    if (worn != null && worn.TryGetValue(cb.Id, out w)) v.Worn = w;
                    _all.Add(v);
                }
            }
            catch (System.Exception ex) { Fault.Note("CalloutBlocksWindow.Reload", ex); }
            // The wall relies on this order: groups by number, then names compared ignoring case
            // in the current culture, with a null name sorting as empty.
            _all.Sort((a, b) =>
            {
                if (a.Group != b.Group) return a.Group.CompareTo(b.Group);
                return string.Compare(a.Name ?? "", b.Name ?? "", StringComparison.CurrentCultureIgnoreCase);
            });

            // The pick falls back in turn: the asked-for id, the bubble already selected, then the
            // first in the library; with an empty library it stays null.
            Vm pick = null;
            if (!string.IsNullOrEmpty(selectId))
                foreach (var v in _all) if (string.Equals(v.Id, selectId, StringComparison.Ordinal)) { pick = v; break; }
            if (pick == null && _cur != null)
                foreach (var v in _all) if (string.Equals(v.Id, _cur.Id, StringComparison.Ordinal)) { pick = v; break; }
            if (pick == null && _all.Count > 0) pick = _all[0];
            // The highlighted attribute is kept when the same bubble comes back, and only while
            // that tag is still one of the bubble's.
            string keepAttr = pick != null && _cur != null && pick.Id == _cur.Id ? _pickAttr : null;
            if (keepAttr != null)
            {
                // Tags are compared ignoring case, as the pills and the picture compare them.
                bool still = pick.Tags.Exists(t => string.Equals(t, keepAttr, StringComparison.OrdinalIgnoreCase));
                if (!still) keepAttr = null;
            }
            Select(pick, keepAttr);
        }

        // ===== wall ==========================================================
        void BuildWall()
        {
            Wall.Children.Clear();
            int shown = 0;
            for (int g = 0; g < BubbleLook.Groups.Length; g++)
            {
                // A group shows only the bubbles whose name holds the find text, ignoring case; an
                // empty find shows them all.
                var list = _all.FindAll(v => v.Group == g && (_find.Length == 0 || (v.Name ?? "").IndexOf(_find, StringComparison.OrdinalIgnoreCase) >= 0));
                if (list.Count == 0) continue;
                // The first group shown has no rule above it; group 3 is the one that needs its
                // CODE mapped, and its heading is amber.
                Wall.Children.Add(GroupHead(BubbleLook.Groups[g], list.Count, shown == 0, g == 3));
                var wrap = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 2) };
                foreach (var v in list) wrap.Children.Add(WallTile(v));
                Wall.Children.Add(wrap);
                shown += list.Count;
            }
            if (shown == 0)
            {
                Wall.Children.Add(new TextBlock
                {
                    Text = _all.Count == 0 ? "No bubbles yet: bring one in with ＋ From a File…" : "Nothing matches “" + _find + "”.",
                    Foreground = PwKit.UnitInk, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(2, 12, 2, 0)
                });
            }
        }

        static Border GroupHead(string title, int count, bool first, bool amber)
        {
            var row = new DockPanel { LastChildFill = true };
            var n = new TextBlock { Text = count.ToString(Inv), FontFamily = Mono, FontSize = 11, Foreground = PwKit.UnitInk, VerticalAlignment = VerticalAlignment.Center };
            DockPanel.SetDock(n, Dock.Right);
            row.Children.Add(n);
            row.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.SemiBold, Foreground = amber ? PwKit.Amber : PwKit.Ink, VerticalAlignment = VerticalAlignment.Center });
            var b = new Border
            {
                BorderBrush = PwKit.Rule,
                BorderThickness = new Thickness(0, first ? 0 : 1, 0, 0),
                Padding = new Thickness(0, 10, 0, 5),
                Child = row
            };
            PwKit.SetG(b, "bb-wall");
            return b;
        }

        Border WallTile(Vm v)
        {
            bool selected = _cur != null && string.Equals(_cur.Id, v.Id, StringComparison.Ordinal);
            bool amber = v.Group == 3;
            string sub = amber ? "map its CODE" : BubbleKinds.WornShort(v.Worn);
            var tile = CalloutPrefsWindow.TileOf(v.Name, sub, v.ThumbPath, false, false, 84, selected, amber);
            tile.Margin = new Thickness(0, 0, 6, 4);
            tile.ToolTip = v.Name + (v.Tags.Count > 0 ? " · " + string.Join(" · ", v.Tags.ToArray()) : " · no attributes");
            System.Windows.Automation.AutomationProperties.SetName(tile, "Bubble: " + v.Name);
            PwKit.SetG(tile, "bb-wall");
            // Clicking a tile drops any pending remove question; on a bubble still needing mapping
            // it also opens straight on its first attribute.
            tile.MouseLeftButtonUp += (s, e) => { _ask = false; Select(v, amber && v.Tags.Count > 0 ? v.Tags[0] : null); Guide("bb-wall"); };
            return tile;
        }

        void Select(Vm v, string attr = null)
        {
            _cur = v;
            // Only one attribute is ever highlighted at a time, and only on the selected bubble.
            _pickAttr = v != null ? attr : null;
            // Traced once per bubble rather than per paint: ReadShape opens the dwg, and the
            // preview is repainted on every resize of the window.
            _shape = v != null ? ShapeOf(v) : null;
            BuildWall();
            BuildDetail();
            DrawPreview();
        }

        void Find_Changed(object sender, TextChangedEventArgs e)
        {
            _find = (FindBox.Text ?? "").Trim();
            FindHint.Visibility = (FindBox.Text ?? "").Length == 0 ? Visibility.Visible : Visibility.Hidden;
            // TextChanged can fire while the window is still being built; the wall is built in
            // Loaded.
            if (!IsLoaded) return;
            BuildWall();
        }

        // ===== detail =========================================================
        string RoleOfTag(Vm v, string tag) => BubbleLook.RoleOf(tag, v.CodeTag, v.QtyTag, v.EastAttr, v.NorthAttr);

        void BuildDetail()
        {
            Detail.Children.Clear();
            var v = _cur; if (v == null) return;

            // What the bubble carries, one pill per attribute.
            UIElement attrs;
            if (v.Tags.Count == 0)
            {
                attrs = PwKit.U("no attributes: the suite adds a CODE the first time a tag is built from it");
            }
            else
            {
                var pills = new List<UIElement>();
                foreach (var nn in v.Tags)
                {
                    // A copy per pass, so each pill's click picks its own tag.
                    string t = nn;
                    var pill = PwKit.Pill(this, "bb-attr", BubbleLook.Chip(nn, RoleOfTag(v, nn)), true);
                    // The pill is checked by comparing without case, matching how the picture
                    // lights its tag.
                    pill.IsChecked = string.Equals(_pickAttr, nn, StringComparison.OrdinalIgnoreCase);
                    System.Windows.Automation.AutomationProperties.SetName(pill, "Attribute " + nn);
                    pill.Click += (s, e) => PickAttr(t);
                    pills.Add(pill);
                }
                attrs = PwKit.Line(pills.ToArray());
            }
            Detail.Children.Add(PwKit.Row("bb-attr", "Attributes", attrs, KeyW));

            // Who wears this bubble, read from the chosen bubble lists. Chips only: nothing is
            // changed from here.
            var wear = new WrapPanel { Orientation = Orientation.Horizontal };
            foreach (var kind in new[] { "Default", "Softscape", "Hardscape", "Lighting", "Furniture", "Coordinates" })
                wear.Children.Add(WornChip(kind, v.Worn.Contains(kind)));
            wear.ToolTip = "Read only: picked in Tag Settings ▸ Item Tags ▸ Bubble (Coordinates on its own page)";
            Detail.Children.Add(PwKit.Row("bb-worn", "Worn By", wear, KeyW));

            _nameBox = new TextBox { Style = (Style)FindResource("PwField"), Text = v.Name ?? "", Width = 180 };
            System.Windows.Automation.AutomationProperties.SetName(_nameBox, "Name");
            PwKit.SetG(_nameBox, "bb-name");
            _nameBox.PreviewKeyDown += (s, e) =>
            {
                // Enter renames from the box; Escape puts the stored name back and leaves the box
                // without renaming.
                if (e.Key == Key.Return) { e.Handled = true; Rename_Click(s, null); return; }
                if (e.Key == Key.Escape) { e.Handled = true; _nameBox.Text = v.Name ?? ""; Keyboard.ClearFocus(); }
            };
            var rename = new Button { Content = "Rename", Style = (Style)FindResource("PwSmall") };
            PwKit.SetG(rename, "bb-name");
            rename.Click += Rename_Click;
            Detail.Children.Add(PwKit.Row("bb-name", "Name", PwKit.Line(_nameBox, rename), KeyW));

            Detail.Children.Add(PwKit.Row("bb-filepath", "File", FileLine(v), KeyW));

        }

        static Border WornChip(string who, bool on)
        {
            return new Border
            {
                CornerRadius = new CornerRadius(9),
                Padding = new Thickness(7, 1, 7, 1),
                Margin = new Thickness(0, 2, 6, 2),
                BorderThickness = new Thickness(1),
                BorderBrush = on ? WchOnEdge : SwEdge,
                Background = on ? WchOnBg : Brushes.Transparent,
                Child = new TextBlock { Text = who, FontSize = 10.5, LineHeight = 15, Foreground = on ? Brushes.White : WchInk }
            };
        }

        FrameworkElement FileLine(Vm v)
        {
            var row = new DockPanel { LastChildFill = true, MinHeight = 28 };
            PwKit.SetG(row, "bb-remove");
            // The file row has two states: the path with a Remove button, or a question with Keep
            // and Remove while a removal waits for its second look.
            if (!_ask)
            {
                var x = new Button { Content = "🗑 Remove\u2026", Style = (Style)FindResource("PwSmall"), Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
                PwKit.SetG(x, "bb-remove");
                x.Click += Remove_Click;
                DockPanel.SetDock(x, Dock.Right);
                row.Children.Add(x);
                var p = PwKit.U(v.SourceRelPath ?? "—");
                p.FontFamily = Mono;
                p.TextWrapping = TextWrapping.NoWrap;
                p.TextTrimming = TextTrimming.CharacterEllipsis;
                p.ToolTip = v.SourceRelPath;
                PwKit.SetG(p, "bb-filepath");
                row.Children.Add(p);
            }
            else
            {
                var keep = new Button { Content = "Keep", Style = (Style)FindResource("PwSmall"), Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
                var yes = new Button { Content = "Remove", Style = (Style)FindResource("PwDanger"), Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
                PwKit.SetG(keep, "bb-remove"); PwKit.SetG(yes, "bb-remove");
                yes.Click += RemoveYes_Click;
                // Keeping ends the question and rebuilds only the detail; nothing was changed.
                keep.Click += (s, e) => { _ask = false; BuildDetail(); Guide("bb-remove", "Kept " + v.Name + "."); };
                DockPanel.SetDock(keep, Dock.Right);
                DockPanel.SetDock(yes, Dock.Right);
                row.Children.Add(keep);
                row.Children.Add(yes);
                var ask = PwKit.U(BubbleLook.RemoveAsk(v.Name, v.Worn.Count > 0));
                ask.Foreground = PwKit.Ink;
                row.Children.Add(ask);
            }
            return row;
        }

        // ===== preview placement ==============================================
        /// <summary>
        /// Picks one attribute (clicking the highlighted one puts it away). Nothing is saved:
        /// what an attribute is for goes through <see cref="AssignRole"/>, and this only says
        /// which attribute is being asked about.
        /// </summary>
        internal void PickAttr(string tag)
        {
            if (_cur == null) return;
            // Picking the tag already picked clears the pick, compared without case.
            _pickAttr = string.Equals(_pickAttr, tag, StringComparison.OrdinalIgnoreCase) ? null : tag;
            BuildDetail();   // So the pills show the new pick
            DrawPreview();
            Guide(_pickAttr != null ? "bb-switch" : "bb-pic");
        }

        /// <summary>
        /// Makes one attribute carry one thing: CODE, QTY, Easting, Northing, or nothing. This
        /// is a whole-set assignment, because a point cannot carry two of these and "carries
        /// CODE" always means "the others do not".
        /// </summary>
        internal void AssignRole(string tag, string role)
        {
            if (_cur == null || string.IsNullOrEmpty(tag)) return;
            var v = _cur;
            // The role is worked out on copies of all four fields at once, so a tag taking one
            // role is cleared from any other before both are saved.
            string code = v.CodeTag, qty = v.QtyTag, east = v.EastAttr, north = v.NorthAttr;
            BubbleLook.Assign(tag, role, ref code, ref qty, ref east, ref north);
            try
            {
                // The code and qty fields are saved as empty strings rather than null when no tag
                // carries them.
                Db.SetCalloutBlockAttrs(v.Id, code ?? "", qty ?? "");
                Db.SetCalloutBlockCoordAttrs(v.Id, east, north);
            }
            catch (System.Exception ex)
            {
                Fault.Note("CalloutBlocksWindow.AssignRole", ex);
                // On a failed save nothing is forgotten or reloaded, so the wall and picture still
                // show the stored mapping.
                Guide("bb-switch", "That mapping could not be saved: " + (ex.Message ?? "").TrimEnd('.') + ".");
                return;
            }

            // What the bubble carries is read again, so the wall and the picture follow.
            Forget(v.Id);
            Reload(v.Id);
            // The role is read back after the reload; it can differ from the one asked for, and
            // asking for None when the tag keeps a role is told so.
            string now = _cur != null ? RoleOfTag(_cur, tag) : role;
            string said = (v.Name ?? "The bubble") + ": " + tag + (now == "None" ? " carries nothing" : " carries the " + (now == "CODE" ? "code" : now == "QTY" ? "quantity" : now));
            if (now != role && role == "None")
                said += " (it keeps its role by its name)";
            Guide("bb-switch", said + " · kept");
            Notify(v.Id);
        }

        void Preview_SizeChanged(object sender, SizeChangedEventArgs e) { DrawPreview(); }

        void DrawPreview()
        {
            if (PreviewCanvas == null) return;
            try
            {
                // The picture is rebuilt from empty on every call, resize included, on a fresh
                // layer; nothing from the last paint is kept.
                PreviewCanvas.Children.Clear();
                _layer = new Canvas();
                PreviewCanvas.Children.Add(_layer);
                var v = _cur;
                if (v == null)
                {
                    PicTitle.Text = "No Bubble Picked";
                    PicNote.Text = _all.Count == 0 ? "Bring one in with From a File or From the Drawing." : "Pick a bubble on the wall.";
                    return;
                }

                PicTitle.Text = v.Name + " · Click an Attribute, Then What It Carries";
                PicNote.Text = _pickAttr != null
                    ? _pickAttr + " is clicked: its role is picked right there."
                    : (v.Group == 3
                        ? "Needs Mapping: nothing carries its code yet. Click the attribute that shows the code."
                        : BubbleLook.Groups[v.Group] + (v.Worn.Count > 0 ? " · " + string.Join(", ", v.Worn.ToArray()) + (v.Worn.Count == 1 ? " wears" : " wear") + " it" : " · not worn"));

                double cw = PreviewCanvas.ActualWidth, ch = PreviewCanvas.ActualHeight;
                // Below 40 px either way there is no room for a picture; the title and note above
                // are still set.
                if (cw < 40 || ch < 40) return;
                var shape = _shape;
                if (shape == null || !shape.Any) { Text("the master could not be drawn", cw / 2, ch / 2 - 20, 11, PvTxt, false, HorizontalAlignment.Center, false, null); return; }

                // The size comes from the one shared fitter, so the preview is the size the drawing gets.
                double sc = TagLook.BubbleScale(shape, TextMm > 0 ? TextMm : 2.5);
                double rw = (shape.MaxX - shape.MinX) * sc, rh = (shape.MaxY - shape.MinY) * sc;
                // A shape with no width or no height cannot be zoomed to fit, so nothing more is
                // drawn.
                if (rw <= 1e-9 || rh <= 1e-9) return;
                // The zoom leaves 170 px of room on each axis for the tag columns, the switch and
                // the size lines, and stops at 9 so a small bubble is not blown up past what the
                // design holds. On a 600 × 400 canvas with a 20 × 10 bubble it is min(9, 21.5, 23)
                // = 9.
                double zoom = Math.Min(9, Math.Min((cw - 170) / rw, (ch - 170) / rh));
                // A canvas narrower than 170 px gives a zero or negative zoom, and nothing is
                // drawn rather than a flipped or infinite picture.
                if (zoom <= 0 || double.IsInfinity(zoom) || double.IsNaN(zoom)) return;
                double ow = rw * zoom, oh = rh * zoom;
                double cx = cw / 2;
                // The bubble's centre sits between 10 and 43 px from the top plus half its height;
                // a taller bubble starts higher, so the switch and dimension below still fit.
                double oy = Math.Min(43, Math.Max(10, 108 - oh)) + oh / 2;
                double ox = cx - ow / 2, rx = cx + ow / 2;
                double rcy = oy + oh / 2;
                double ctx = (shape.MinX + shape.MaxX) / 2, cty = (shape.MinY + shape.MaxY) / 2;
                // One factor maps drawing units to preview pixels: the fitter's scale times the
                // preview zoom.
                double pp = sc * zoom;

                // The bubble: the master's own segments, in preview coordinates.
                var seg = new StreamGeometry();
                using (var g = seg.Open())
                    foreach (var s in shape.Segs)
                    {
                        // Drawing Y grows up and screen Y grows down, so Y is subtracted from the
                        // centre line; every point is taken about the shape's own centre, so the
                        // bubble is centred whatever its insertion point.
                        g.BeginFigure(new Point(cx + (s[0] - ctx) * pp, oy - (s[1] - cty) * pp), false, false);
                        g.LineTo(new Point(cx + (s[2] - ctx) * pp, oy - (s[3] - cty) * pp), true, false);
                    }
                seg.Freeze();
                var bub = new System.Windows.Shapes.Path { Data = seg, Stroke = PvBub, StrokeThickness = 1.4 };
                PwKit.SetG(bub, "bb-pic");
                _layer.Children.Add(bub);

                // Each attribute, held at its own point and height. The name is what a click
                // works on and what the highlight lights.
                int i = 0;
                foreach (var slot in shape.Attrs)
                {
                    string tag = slot.Tag;
                    string role = RoleOfTag(v, tag);
                    bool on = role != "None";
                    bool lit = string.Equals(_pickAttr, tag, StringComparison.OrdinalIgnoreCase);
                    double px = cx + (slot.X - ctx) * pp;
                    double py = oy - (slot.Y - cty) * pp;
                    // A role is shown with a sample value of that role, and an attribute with none
                    // is shown by its tag, so the picture reads like a placed tag.
                    string show = role == "CODE" ? "TR-01" : role == "QTY" ? "3" : role == "Easting" ? "E-666306" : role == "Northing" ? "N-2760269" : tag;
                    var att = Attr(show, px, py, Math.Max(6, slot.H * pp), slot.HA, slot.VA, slot.Wf, lit ? PvLit : (on ? PvCode : PwKit.Amber));
                    Clickable(att, tag);

                    // The tag names the attribute beside it, alternating right and left of the bubble.
                    int side = (i % 2 == 0) ? 1 : -1;
                    double edge = side > 0 ? rx : ox;
                    double a = edge + side * 4;
                    double b = edge + side * 28;
                    _layer.Children.Add(new System.Windows.Shapes.Line
                    {
                        X1 = a, Y1 = py, X2 = b, Y2 = py,
                        Stroke = lit ? PvLit : (on ? PvDim : PwKit.Amber), StrokeThickness = lit ? 1.6 : 1,
                        StrokeDashArray = new DoubleCollection { 2, 2 }, IsHitTestVisible = false
                    });
                    var lt = Text(tag + (on ? "" : " ?"), b + side * 4, py, 11, lit ? PvLitT : (on ? PvTxt : PwKit.Amber), false,
                        side > 0 ? HorizontalAlignment.Left : HorizontalAlignment.Right, lit, "Attribute " + tag);
                    Clickable(lt, tag);
                    i++;
                }

                // The chosen attribute's role, switchable from here.
                if (_pickAttr != null)
                {
                    string cur2 = RoleOfTag(v, _pickAttr);
                    var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(2) };
                    // One width per role in the order of BubbleLook.Roles; a role list longer than
                    // this array would run past its end.
                    double[] wFor = { 44, 38, 58, 64, 44 };
                    // Every segment takes its own width, so each role's name fits.
                    for (int ri = 0; ri < BubbleLook.Roles.Length; ri++)
                    {
                        string r = BubbleLook.Roles[ri];
                        bool sel = r == cur2;
                        var o = new Border
                        {
                            Width = wFor[ri], Height = 22, CornerRadius = new CornerRadius(5),
                            Background = sel ? SwOn : Brushes.Transparent, Cursor = Cursors.Hand,
                            Child = new TextBlock { Text = r, FontSize = 11.5, FontWeight = FontWeights.SemiBold, Foreground = sel ? Brushes.White : SwInk, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
                        };
                        System.Windows.Automation.AutomationProperties.SetName(o, _pickAttr + " carries " + r);
                        PwKit.SetG(o, "bb-switch");
                        // The role is set for whatever attribute is picked when the click lands,
                        // read from the field then rather than captured now.
                        o.MouseLeftButtonUp += (s, e) => AssignRole(_pickAttr, r);
                        row.Children.Add(o);
                    }
                    var sw = new Border
                    { Background = SwBg, BorderBrush = SwEdge, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(7), Child = row };
                    PwKit.SetG(sw, "bb-switch");
                    Canvas.SetLeft(sw, 14);
                    Canvas.SetTop(sw, rcy + 40);
                    _layer.Children.Add(sw);
                    Text(BubbleLook.SwitchNote(_pickAttr), 14, rcy + 78, 11, PvTxt, false, HorizontalAlignment.Left, false, null);
                }

                // The width dimension runs across under the bubble, where the two tag columns do not reach.
                double ly = rcy + 16;
                var dim = new StreamGeometry();
                using (var g = dim.Open())
                {
                    g.BeginFigure(new Point(ox, ly), false, false); g.LineTo(new Point(rx, ly), true, false);
                    g.BeginFigure(new Point(ox, ly - 4), false, false); g.LineTo(new Point(ox, ly + 4), true, false);
                    g.BeginFigure(new Point(rx, ly - 4), false, false); g.LineTo(new Point(rx, ly + 4), true, false);
                }
                dim.Freeze();
                var dl = new System.Windows.Shapes.Path { Data = dim, Stroke = PvTxt, StrokeThickness = 1 };
                PwKit.SetG(dl, "bb-size");
                _layer.Children.Add(dl);
                Text(BubbleLook.WidthWords(rw), cx, ly + 11, 11, PvTxt, false, HorizontalAlignment.Center, false, null);

                // The scale bar is 10 drawing units at the preview zoom, drawn 177 px in from the
                // right and 40 px up from the bottom of the canvas.
                double sy = ch - 40, sx = cw - 177, sl = 10.0 * zoom;
                var scale = new StreamGeometry();
                using (var g = scale.Open())
                {
                    g.BeginFigure(new Point(sx, sy), false, false); g.LineTo(new Point(sx + sl, sy), true, false);
                    g.BeginFigure(new Point(sx, sy - 4), false, false); g.LineTo(new Point(sx, sy + 4), true, false);
                    g.BeginFigure(new Point(sx + sl, sy - 4), false, false); g.LineTo(new Point(sx + sl, sy + 4), true, false);
                }
                scale.Freeze();
                var sbar = new System.Windows.Shapes.Path { Data = scale, Stroke = PvTxt, StrokeThickness = 1.4 };
                PwKit.SetG(sbar, "bb-size");
                _layer.Children.Add(sbar);
                Text("10 mm", sx + sl + 8, sy, 11, PvTxt, false, HorizontalAlignment.Left, false, null);

                var bh = new TextBlock { Text = BubbleLook.SizeLine(shape, TextMm > 0 ? TextMm : 2.5, Paper) ?? "", FontFamily = Mono, FontSize = 11, Foreground = PvLitT };
                PwKit.SetG(bh, "bb-size");
                bh.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                Canvas.SetLeft(bh, 14);
                // The size line is measured first so its bottom sits 14 px above the canvas
                // bottom, nudged 3 px down.
                Canvas.SetTop(bh, ch - 14 - bh.DesiredSize.Height + 3);
                _layer.Children.Add(bh);
            }
            catch (System.Exception ex) { Fault.Note("CalloutBlocksWindow.DrawPreview", ex); }
        }

        /// <summary>An attribute on the picture is a control in its own right: it names the attribute the way a row does and says what a click there does.</summary>
        void Clickable(FrameworkElement e, string tag)
        {
            if (e == null) return;
            e.Cursor = Cursors.Hand;
            PwKit.SetG(e, "bb-switch");
            e.MouseLeftButtonUp += (s, ev) => { ev.Handled = true; PickAttr(tag); };
        }

        /// <summary>
        /// An attachment point is a corner: its horizontal attachment says which edge of the
        /// text sits on it and its vertical one whether that edge is the top, the middle or the
        /// bottom, and the whole text is stretched to the mark's recorded width factor.
        /// </summary>
        TextBlock Attr(string s, double px, double py, double th, int ha, int va, double wf, Brush ink)
        {
            var family = new FontFamily("Arial");
            var typeface = new Typeface(family, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
            // The font size is the recorded text height over 0.716, the share of the em that a
            // capital takes in this face; a 2 px height gives a font of about 2.79 px.
            double font = th / 0.716;
            var measured = new FormattedText(s ?? "", System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, typeface, font, Brushes.White);
            // A zero or negative width factor is read as 1, so the text is never squashed to
            // nothing or mirrored.
            if (wf <= 0) wf = 1;
            double w = measured.Width * wf;
            // ha below zero anchors the left edge on the point, above zero the right edge, and
            // zero centres the stretched width on it.
            double left = ha < 0 ? px : ha > 0 ? px - w : px - w / 2;
            // va picks which edge of the text sits on the point: 0 leaves the point as the
            // baseline, 1 moves the baseline half a height down, 2 a whole height down, so the
            // text's middle or top lands on the point.
            double top = va == 2 ? py + th : va == 1 ? py + th / 2 : py;
            // The text is stretched from its left edge (origin 0,0), so the left computed above
            // stays put and only the right edge moves with the width factor.
            var t = new TextBlock { Text = s ?? "", FontSize = font, Foreground = ink, FontFamily = family, RenderTransformOrigin = new Point(0, 0), Background = Brushes.Transparent };
            if (Math.Abs(wf - 1) > 0.001) t.RenderTransform = new ScaleTransform(wf, 1);
            Canvas.SetLeft(t, left);
            // Canvas places the top of the text block, so the baseline is taken off to land the
            // text's baseline on the computed line.
            Canvas.SetTop(t, top - measured.Baseline);
            _layer.Children.Add(t);
            return t;
        }

        TextBlock Text(string s, double x, double y, double size, Brush fg, bool mono, HorizontalAlignment ha, bool bold, string automation)
        {
            var t = new TextBlock { Text = s ?? "", FontSize = size, Foreground = fg, FontFamily = mono ? Mono : new FontFamily("Segoe UI"), FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal, Background = Brushes.Transparent };
            if (automation != null) System.Windows.Automation.AutomationProperties.SetName(t, automation);
            t.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            double left = ha == HorizontalAlignment.Right ? x - t.DesiredSize.Width : ha == HorizontalAlignment.Left ? x : x - t.DesiredSize.Width / 2;
            Canvas.SetLeft(t, left);
            Canvas.SetTop(t, y - t.DesiredSize.Height / 2);
            _layer.Children.Add(t);
            return t;
        }

        // ===== acts ===========================================================
        void FromFile_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog { Filter = "AutoCAD files (*.dwg;*.dxf)|*.dwg;*.dxf", Multiselect = true, Title = "Pick Bubble Block Files" };
            DialogStart.At(dlg, DialogStart.Library(LibraryHome.Kind.Callouts));
            if (!dlg.ShowDialog(this).GetValueOrDefault()) return;
            // Each file that is refused is named in the guide; the others still come in.
            string last = null;
            int done = 0;
            var refused = new List<string>();
            foreach (string f in dlg.FileNames)
            {
                try
                {
                    string nm = System.IO.Path.GetFileNameWithoutExtension(f);
                    last = CalloutLibrary.FileAndAdd(BlockHarvester.FromFile(f), nm);
                    done++;
                }
                catch (System.Exception ex)
                {
                    Fault.Note("CalloutBlocksWindow.FromFile_Click - " + System.IO.Path.GetFileName(f) + " was not brought in", ex);
                    refused.Add(System.IO.Path.GetFileName(f) + " could not be read: " + (ex.Message ?? "").TrimEnd('.') + ".");
                }
            }
            // The reload selects the last file brought in, and a bubble with no CODE opens on its
            // first attribute.
            if (done > 0) { Reload(last); OpenNeeds(); Notify(last); }
            if (refused.Count > 0)
                Guide("bb-file", string.Join(" ", refused.ToArray()) + (done > 0 ? " The other files came in." : ""));
            else if (done > 0)
                Guide("bb-file", done + " bubble" + (done == 1 ? "" : "s") + " brought in" + (_cur != null && !_cur.HasCode ? " · map its CODE to use it for tags" : ""));
        }

        void SuiteBubbles_Click(object sender, RoutedEventArgs e)
        {
            List<SuiteBubbleRow> list;
            try { list = SuiteBubbles.AddList(Db.GetCalloutBlocks()); }
            catch (System.Exception ex)
            {
                Fault.Note("CalloutBlocksWindow.SuiteBubbles_Click — the library was not read", ex);
                Guide("bb-suite", "The Bubble Library could not be read: " + (ex.Message ?? "").TrimEnd('.') + ".");
                return;
            }
            var chosen = SuiteBubblesList.Ask(this, list);
            if (chosen == null) return;
            // A null list means the pick was cancelled; an empty one means there was nothing left
            // to add.
            if (chosen.Count == 0) { Guide("bb-suite", "Every one of the suite's bubbles is already in your library."); return; }
            SuiteBubbleMaker.Added added;
            try { added = SuiteBubbleMaker.Add(chosen); }
            catch (System.Exception ex)
            {
                Fault.Note("CalloutBlocksWindow.SuiteBubbles_Click", ex);
                Guide("bb-suite", "The suite's bubbles did not come in: " + (ex.Message ?? "").TrimEnd('.') + ".");
                return;
            }
            // The last id added is the one selected, despite the name first.
            string first = added.Ids.Count > 0 ? added.Ids[added.Ids.Count - 1] : null;
            if (first != null) { Reload(first); Notify(first); }
            string said = added.Ids.Count + " of the suite's bubble" + (added.Ids.Count == 1 ? "" : "s") + " added, mapped and white";
            if (added.Defaults.Count > 0) said += " · " + string.Join(" · ", added.Defaults.ToArray());
            if (added.Failed.Count > 0) said += " · could not be added: " + string.Join("; ", added.Failed.ToArray());
            Guide("bb-suite", said + ".");
        }

        /// <summary>A bubble brought in with no CODE is there to be mapped, so the window opens straight on that: the bubble selected and its first attribute asked about.</summary>
        void OpenNeeds()
        {
            // This opens on a tag only when the bubble needs mapping, has attributes and nothing
            // is already picked, so a pick the designer made is not replaced.
            if (_cur != null && _cur.Group == 3 && _cur.Tags.Count > 0 && _pickAttr == null)
                Select(_cur, _cur.Tags[0]);
        }

        /// <summary>
        /// Hides this window while the capture the command set takes a bubble from the
        /// drawing, then shows it again. A bubble that cannot be taken, or one Esc cancels,
        /// comes back as a line instead of being filed.
        /// </summary>
        void FromDrawing_Click(object sender, RoutedEventArgs e)
        {
            // The capture is copied once, so the null test and the call see the same delegate.
            Func<string> cap = CaptureFromDrawing;
            if (cap == null) { Guide("bb-drawing", "Taking a bubble from the drawing is not available here — open the Bubble Library from Tag Settings."); return; }
            string id = null;
            // The window is hidden while the drawing is picked in, and shown again in finally even
            // when the capture throws.
            Hide();
            try { id = cap(); }
            catch (System.Exception ex) { Fault.Note("CalloutBlocksWindow.FromDrawing_Click", ex); }
            finally { try { Show(); Activate(); } catch { } }
            // A null id covers a cancel, a refusal and a thrown capture alike.
            if (id == null) { Guide("bb-drawing", "Nothing was brought in from the drawing."); return; }
            Reload(id);
            OpenNeeds();
            Notify(id);
            Guide("bb-drawing", (_cur != null ? _cur.Name : "The bubble") + " came in from the drawing" + (_cur != null && !_cur.HasCode ? " · map its CODE to use it for tags" : ""));
        }

        /// <summary>Brings the bubble list Tag Settings is showing to what this library just decided, so a bubble that was brought in or renamed here is there when that window comes back.</summary>
        void Notify(string id)
        {
            var cb = _changed;
            // Without a caller callback there is nothing to tell.
            if (cb == null) return;
            try { cb(id); } catch (System.Exception ex) { Fault.Note("CalloutBlocksWindow — Tag Settings was not told", ex); }
        }
        /// <summary>Set by the command, which owns the capture.</summary>
        public static Func<string> CaptureFromDrawing;

        // Told the id of each bubble the window changes, to bring the caller's list level with it.
        System.Action<string> _changed;
        static CalloutBlocksWindow _one;

        /// <summary>
        /// Opens the library as a live window: it stays up while the designer keeps looking at
        /// the drawing, and a second open brings the one already there forward instead of
        /// stacking a copy.
        /// </summary>
        internal static void Open(double textMm, InkPaper paper, string selectId, Action<string> changed)
        {
            try
            {
                // A second open brings the one window forward and takes the new size, paper and
                // callback, but keeps its selection; the new selectId is used only for a fresh
                // window.
                if (_one != null)
                {
                    // An open window takes the new size, paper and callback; a fresh one reads
                    // what it is missing in its own Loaded.
                    _one.TextMm = textMm;
                    _one.Paper = paper;
                    _one._changed = changed;
                    if (_one.WindowState == WindowState.Minimized) _one.WindowState = WindowState.Normal;
                    _one.Activate();
                    return;
                }
                var win = new CalloutBlocksWindow { TextMm = textMm, Paper = paper, SelectId = selectId };
                win._changed = changed;
                _one = win;
                // The single window is forgotten only if it is still this one, so a newer window
                // is never cleared by an older one closing.
                win.Closed += (s, e) => { if (_one == win) _one = null; };
                win.Show();
            }
            catch (System.Exception ex) { Fault.Note("CalloutBlocksWindow.Open", ex); }
        }

        void Rename_Click(object sender, RoutedEventArgs e)
        {
            if (_cur == null || _nameBox == null) return;
            var v = _cur;
            string nn = (_nameBox.Text ?? "").Trim();
            // Leaving the name unchanged, case and all, does nothing; a change of case alone goes
            // on to be renamed.
            if (string.Equals(nn, v.Name, StringComparison.Ordinal)) return;
            // An empty name, or one the library already holds, is refused before anything is renamed.
            string refusal = null;
            if (nn.Length == 0) refusal = "empty";
            else foreach (var e2 in _all) if (!ReferenceEquals(e2, v) && string.Equals(e2.Name, nn, StringComparison.OrdinalIgnoreCase)) { refusal = "taken"; break; }
            if (refusal == null)
            {
                // The caches are cleared before the rename, since it moves the bubble's DWG too.
                Forget(v.Id);
                try { refusal = Db.RenameCalloutBlock(v.Id, nn); }
                catch (System.Exception ex) { Fault.Note("CalloutBlocksWindow.Rename_Click", ex); refusal = ex.Message; }
            }
            // A refused or failed rename puts the old name back in the box.
            if (refusal != null) { _nameBox.Text = v.Name ?? ""; Guide("bb-name", BubbleLook.RenameRefusal(refusal, v.Name, nn)); return; }
            string was = v.Name;
            Reload(v.Id);
            Guide("bb-name", "Renamed " + was + " to " + nn + ", its DWG too.");
            Notify(v.Id);
        }

        void Remove_Click(object sender, RoutedEventArgs e)
        {
            if (_cur == null) return;
            _ask = true;
            BuildDetail();
            Guide("bb-remove");
        }

        void RemoveYes_Click(object sender, RoutedEventArgs e)
        {
            // Remove only goes ahead after the question is up, so a stray click cannot delete a
            // bubble.
            if (_cur == null || !_ask) return;
            var v = _cur; _ask = false;
            Forget(v.Id);
            // The true asks for the bubble's DWG to go as well, as the message after it says.
            try { Db.RemoveCalloutBlock(v.Id, true); }
            catch (System.Exception ex)
            {
                Fault.Note("CalloutBlocksWindow.Remove", ex);
                // A failed removal ends the question and shows the path again; the bubble stays
                // selected.
                BuildDetail();
                Guide("bb-remove", "It could not be removed: " + (ex.Message ?? "").TrimEnd('.') + ".");
                return;
            }
            // The selection is cleared first, so the reload falls to the first bubble left.
            _cur = null;
            Reload(null);
            Guide("bb-remove", "Removed " + v.Name + " and its DWG. Tags already drawn stay as they are.");
            // No id is passed, as the removed bubble has nothing left to show.
            Notify(null);
        }

        void Close_Click(object sender, RoutedEventArgs e) { Close(); }

        // One library bubble as the wall and the page show it.
        class Vm
        {
            public string Id;
            public string Name;
            public string SourceRelPath;
            public string ThumbPath;
            public string CodeAttr;
            public string QtyAttr;
            public string EastAttr;
            public string NorthAttr;
            public bool IsCoord;
            public bool HasCode;
            public bool HasQty;
            public string CodeTag;
            public string QtyTag;
            /// <summary>
            /// 3 is the group that still needs its CODE mapped; the wall and the page colour it
            /// amber.
            /// </summary>
            public int Group;
            public List<string> Tags = new List<string>();
            public List<string> Worn = new List<string>();
        }
    }
}
