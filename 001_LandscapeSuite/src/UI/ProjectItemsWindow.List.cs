/*
 * Builds the project items window in code and fills its left-hand item list, one tab at a time.
 * InitializeComponent must run first: it creates the toolbar, tab and chip rows, footer and
 * three-column body that every other method here writes into. SwitchTab saves the outgoing tab's
 * pick and scroll offsets with KeepTabPlace, restores the incoming tab's, then calls Repaint.
 * BuildList filters the blocks to the current tab and the find text, then groups them under
 * category heads, each row holding a face, a name cell and a quantity cell. Δ findings loaded by
 * ReadDelta are matched per item, variant or light code, and the worst one marks the item's face.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using LandscapeSuite.Core;
using LandscapeSuite.Data;
using SiteElements = LandscapeSuite.Core.SiteElements;

namespace LandscapeSuite.UI
{
    public partial class ProjectItemsWindow : Window
    {
        /// <summary>
        /// The bloom months an item carries in its "bloom_months" property; empty when it has none or
        /// when they could not be read.
        /// </summary>
        public static Func<string, HashSet<int>> BloomOf = itemId =>
        {
            // Any failure while reading or parsing the properties yields an empty set instead of
            // an exception, so callers never need their own guard.
            try
            {
                var p = Db.ItemProps(itemId);
                // A null property map or a missing "bloom_months" key both give an empty set; only
                // a present value is parsed by PlantFields.Months.
                return p != null && p.TryGetValue("bloom_months", out var b) ? PlantFields.Months(b) : new HashSet<int>();
            }
            catch
            {
                return new HashSet<int>();
            }
        };
    }

    public partial class ProjectItemsWindow : Window
    {
        /// <summary>
        /// Static brushes are built once and shared by every instance of the window.
        /// </summary>
        private static readonly SolidColorBrush IconInk = Frozen(207, 207, 207);
        private static readonly Brush ItemGround = FrozenGround();

        /// <summary>
        /// These fields stay null until InitializeComponent runs, which is why KeepTabPlace checks
        /// the two scroll viewers for null.
        /// </summary>
        private Border ToolRow;
        private Button FromLibBtn;
        private TextBlock CountChip;
        private Button WireBtn;
        private TextBox FindBox;
        private TextBlock FindHint;
        private Border TabRow;
        private StackPanel TabBar;
        private Border ChipRow;
        private StackPanel ChipBar;
        private StackPanel ActHost;
        private StackPanel DwgBox;
        private Border DwgChip;
        private TextBlock DwgText;
        private Button AddDwgBtn;
        private System.Windows.Shapes.Ellipse StateDot;
        private Button PutBackBtn;
        private TextBlock FootLine;
        private Grid Body;
        private ColumnDefinition ListColDef;
        private ColumnDefinition EdgeColDef;
        private ScrollViewer LeftScroll;
        private StackPanel ItemHost;
        private Border ListEdge;
        private Grid RightSide;
        private StackPanel HeadHost;
        private Grid Split;
        private ColumnDefinition ItemColDef;
        private Grid ItemCol;
        private RowDefinition WhatRowDef;
        private RowDefinition WaysRowDef;
        private ScrollViewer RightScroll;
        private StackPanel DetailHost;
        private Grid VerbHost;

        private sealed class Removal
        {
            public string Kind;
            public BlockDef Def;
            public string VariantKey;
            public string LightId;
            public string What;
            public List<string> SizeIds;
            public Db.JobSnapshot Kept;
        }

        private sealed class SaidCount
        {
            public string DefId;
            public string Sub;
            public double Total;
        }

        private sealed class DrawNews
        {
            public string DefId;
            public string Sub;
            public string Name;
            public string Unit;
            public double Before;
            public DateTime At;
        }

        private class Verb
        {
            public string Key;
            public string Glyph;
            public string Name;
            public string What;
            public bool Own;
            public bool Off;
            public string Tag;
            public string OffTip;
            public Verb(string k, string g, string n, string w) { Key = k; Glyph = g; Name = n; What = w; }
        }

        /// <summary>
        /// Reports Copy for every drag that enters or moves over it, without looking at the dragged
        /// data; a drop only sets Dropped and keeps the screen point for later reading.
        /// </summary>
        private sealed class ItemDropTarget : Autodesk.AutoCAD.Windows.DropTarget
        {
            public bool Dropped;
            public System.Drawing.Point Screen;
            public override void OnDragEnter(System.Windows.Forms.DragEventArgs e) { e.Effect = System.Windows.Forms.DragDropEffects.Copy; }
            public override void OnDragOver(System.Windows.Forms.DragEventArgs e) { e.Effect = System.Windows.Forms.DragDropEffects.Copy; }
            public override void OnDrop(System.Windows.Forms.DragEventArgs e) { Dropped = true; Screen = new System.Drawing.Point(e.X, e.Y); }
        }

        private sealed class PeekContent
        {
            public string Title;
            public string Sub;
            public string Placed;
            public string Door;
            public List<System.Windows.UIElement> Pictures = new List<System.Windows.UIElement>();
        }

        /// <summary>
        /// Sums measured rows into separate area, length, count and band buckets, so mixed units
        /// are never silently added together.
        /// </summary>
        private sealed class Placed
        {
            public double Area;
            public double Length;
            public double Count;
            public bool AnyArea;
            public bool AnyLength;
            public bool AnyCount;
            public double Band;
            public bool Unread;

            /// <summary>
            /// Each row lands in exactly one bucket, checked in order: band length, area, length,
            /// then Qty as a count. Example: an area row and a row with Qty 3 give Area set, Count
            /// 3, Kinds 2, and an empty Unit.
            /// </summary>
            public void Add(CountRow r)
            {
                // This runs before the band check, so band rows can also set Unread when their
                // area or length is not shown in the billing units.
                if ((r.AreaM2 > 0 || r.LengthM > 0) && !BillUnits.Shows(r)) Unread = true;
                double band;
                // Band rows return early and set none of the Any flags, so Band counts toward
                // neither Kinds nor Total.
                if (StripMeasure.BandBilledLength(r, out band)) { Band += band; return; }
                if (r.AreaM2 > 0) { Area += BillUnits.Area(r.AreaM2); AnyArea = true; }
                else if (r.LengthM > 0) { Length += BillUnits.Len(r.LengthM); AnyLength = true; }
                else { Count += r.Qty; AnyCount = true; }
            }

            public int Kinds { get { return (AnyArea ? 1 : 0) + (AnyLength ? 1 : 0) + (AnyCount ? 1 : 0); } }
            /// <summary>
            /// Total adds unlike quantities, so it only means something when Kinds is 0 or 1; Unit
            /// returns an empty string in the mixed case.
            /// </summary>
            public double Total { get { return Area + Length + Count; } }
            public string Unit
            {
                get
                {
                    // When nothing was added, or only band rows were, Kinds is 0 and the code
                    // falls through to the count word.
                    if (Kinds > 1) return "";
                    if (AnyArea) return BillUnits.AreaWord();
                    if (AnyLength) return BillUnits.LenWord();
                    return BillUnits.CountWord();
                }
            }
        }

        private sealed class TileRef
        {
            public Border Host;
            public BlockDef Def;
            public string Sub;
            public Action Pick;
            public Action Open;
            public Action Remove;
        }

        private struct POINT
        {
            public int X, Y;
        }

        /// <summary>
        /// Builds the whole visual tree by hand. Each DockPanel fills its remaining space with its
        /// last child: the find grid in the toolbar, FootLine in the footer and Body in the root.
        /// FindHint sits over FindBox in the same grid cell and ignores hit tests, so clicks reach
        /// the box. Body's columns are list (star), edge (auto) and right side (star). The right
        /// side stacks HeadHost above a split whose single column holds the detail scroll and, in
        /// row 1, VerbHost.
        /// </summary>
        public void InitializeComponent()
        {
            FromLibBtn = new Button { Margin = new Thickness(4) };
            FromLibBtn.Click += FromLibrary_Click;
            CountChip = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4) };
            WireBtn = new Button { Margin = new Thickness(4) };
            WireBtn.Click += Wire_Click;
            FindBox = new TextBox { VerticalContentAlignment = VerticalAlignment.Center, Margin = new Thickness(4) };
            FindHint = new TextBlock { IsHitTestVisible = false, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
            var find = new Grid();
            find.Children.Add(FindBox);
            find.Children.Add(FindHint);
            var tools = new DockPanel();
            DockPanel.SetDock(FromLibBtn, Dock.Left);
            DockPanel.SetDock(CountChip, Dock.Left);
            DockPanel.SetDock(WireBtn, Dock.Right);
            tools.Children.Add(FromLibBtn);
            tools.Children.Add(CountChip);
            tools.Children.Add(WireBtn);
            tools.Children.Add(find);
            ToolRow = new Border { Child = tools };

            TabBar = new StackPanel { Orientation = Orientation.Horizontal };
            TabRow = new Border { Child = TabBar };
            ChipBar = new StackPanel { Orientation = Orientation.Horizontal };
            ChipRow = new Border { Child = ChipBar };
            ActHost = new StackPanel();

            StateDot = new System.Windows.Shapes.Ellipse { Width = 8, Height = 8, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4) };
            DwgText = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            DwgChip = new Border { Child = DwgText, Padding = new Thickness(6, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center };
            AddDwgBtn = new Button { Margin = new Thickness(4) };
            AddDwgBtn.Click += AddDwg_Click;
            PutBackBtn = new Button { Margin = new Thickness(4) };
            PutBackBtn.Click += PutBack_Click;
            DwgBox = new StackPanel { Orientation = Orientation.Horizontal };
            DwgBox.Children.Add(StateDot);
            DwgBox.Children.Add(DwgChip);
            DwgBox.Children.Add(AddDwgBtn);
            DwgBox.Children.Add(PutBackBtn);
            FootLine = new TextBlock { VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(4) };
            var foot = new DockPanel();
            DockPanel.SetDock(DwgBox, Dock.Left);
            foot.Children.Add(DwgBox);
            foot.Children.Add(FootLine);

            ItemHost = new StackPanel();
            LeftScroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = ItemHost };
            ListEdge = new Border();
            Grid.SetColumn(ListEdge, 1);

            HeadHost = new StackPanel();
            DetailHost = new StackPanel();
            RightScroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = DetailHost };
            VerbHost = new Grid();
            Grid.SetRow(VerbHost, 1);
            WhatRowDef = new RowDefinition { Height = new GridLength(1, GridUnitType.Star) };
            WaysRowDef = new RowDefinition { Height = GridLength.Auto };
            ItemCol = new Grid();
            ItemCol.RowDefinitions.Add(WhatRowDef);
            ItemCol.RowDefinitions.Add(WaysRowDef);
            ItemCol.Children.Add(RightScroll);
            ItemCol.Children.Add(VerbHost);
            ItemColDef = new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) };
            Split = new Grid();
            Split.ColumnDefinitions.Add(ItemColDef);
            Split.Children.Add(ItemCol);
            Grid.SetRow(Split, 1);
            RightSide = new Grid();
            RightSide.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            RightSide.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            RightSide.Children.Add(HeadHost);
            RightSide.Children.Add(Split);
            Grid.SetColumn(RightSide, 2);

            ListColDef = new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) };
            EdgeColDef = new ColumnDefinition { Width = GridLength.Auto };
            Body = new Grid();
            Body.ColumnDefinitions.Add(ListColDef);
            Body.ColumnDefinitions.Add(EdgeColDef);
            Body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Body.Children.Add(LeftScroll);
            Body.Children.Add(ListEdge);
            Body.Children.Add(RightSide);

            var root = new DockPanel();
            DockPanel.SetDock(ToolRow, Dock.Top);
            DockPanel.SetDock(TabRow, Dock.Top);
            DockPanel.SetDock(ChipRow, Dock.Top);
            DockPanel.SetDock(ActHost, Dock.Top);
            DockPanel.SetDock(foot, Dock.Bottom);
            root.Children.Add(ToolRow);
            root.Children.Add(TabRow);
            root.Children.Add(ChipRow);
            root.Children.Add(ActHost);
            root.Children.Add(foot);
            root.Children.Add(Body);
            Content = root;
        }

        /// <summary>
        /// Picking the tab that is already open does nothing, so the current pick and scroll are
        /// not reset.
        /// </summary>
        private void SwitchTab(string id)
        {
            if (id == _tab) return;
            // This must run before _tab changes; otherwise the outgoing tab's place would be saved
            // under the new tab's id.
            KeepTabPlace();
            _tab = id;
            // Variant and light-code picks belong to one tab, so they are cleared before any saved
            // place is restored.
            _pickVk = null;
            _pickLightId = null;
            _onPictures = false;
            ItemsLaw.TabPlace back;
            if (_tabPlace.TryGetValue(id, out back) && back != null)
            {
                _pickId = back.ItemId;
                _picks.Set(back.ItemId);
                // KeepTabPlace stores either sub-pick in the single Sub field, so the item's
                // domain decides whether it goes back as a variant key or a light code.
                if (!string.IsNullOrEmpty(back.Sub))
                {
                    // Falls back to the job's blocks when ById finds nothing; if neither has the
                    // item, Sub is dropped.
                    var def = ById(back.ItemId) ?? JobBlocks().FirstOrDefault(b => b.Id == back.ItemId);
                    var dom = def == null ? null : DomainOf(def);
                    if (dom == Hard) _pickVk = back.Sub;
                    else if (dom == Light) _pickLightId = back.Sub;
                }
                // Saved offsets are only written into _scrollAt here; the _restoreTabScroll flag
                // below is set before Repaint.
                _scrollAt["left"] = back.ListScroll;
                _scrollAt["right"] = back.RightScroll;
            }
            else
            {
                // A tab with no saved place opens with no pick and both lists at the top.
                _pickId = null;
                _picks.Clear();
                _scrollAt["left"] = 0;
                _scrollAt["right"] = 0;
            }
            _said = null;
            _restoreTabScroll = true;
            _tabLineBack = true;
            Repaint();
        }

        private void KeepTabPlace()
        {
            // With no current tab there is nothing to save.
            if (string.IsNullOrEmpty(_tab)) return;
            // If both sub-picks are set, the variant key wins, because of the ?? order.
            _tabPlace[_tab] = new ItemsLaw.TabPlace
            {
                ItemId = _pickId,
                Sub = _pickVk ?? _pickLightId,
                ListScroll = LeftScroll == null ? 0 : LeftScroll.VerticalOffset,
                RightScroll = RightScroll == null ? 0 : RightScroll.VerticalOffset
            };
        }

        private void BuildList(List<BlockDef> blocks)
        {
            // Every rebuild starts from empty row and quantity maps, so entries for items no
            // longer listed do not survive.
            ItemHost.Children.Clear();
            _rowOf.Clear();
            _qtyOf.Clear();
            var onTab = blocks.Where(b => TabOf(b) == _tab).ToList();
            // _tabBlocks keeps the whole tab, before the find filter is applied.
            _tabBlocks = onTab;
            var shown = onTab.Where(b => PassesFind(b)).ToList();
            // This tells "the tab has items but none pass the filter" apart from "the tab is
            // empty". A blank find box means the filter named by Chip() hid them.
            if (onTab.Count > 0 && shown.Count == 0)
            {
                ItemHost.Children.Add(Hn.Hint(this, string.IsNullOrWhiteSpace(_find)
                    ? "Nothing on this tab is in " + Chip() + "."
                    : "Nothing on this project matches \"" + _find + "\".\n\nEsc clears it."));
                return;
            }
            if (shown.Count == 0)
            {
                ItemHost.Children.Add(Hn.Hint(this, ItemsLaw.EmptyTabLine(TabName())));
                return;
            }

            // heads keeps first-seen order until it is sorted. The dictionary is case-sensitive,
            // so names differing only in case make separate groups, which the case-insensitive
            // sort then places side by side.
            var heads = new List<string>();
            var byHead = new Dictionary<string, List<BlockDef>>();
            foreach (var def in shown)
            {
                var head = CatNameOf(def.CategoryId);
                if (!byHead.ContainsKey(head))
                {
                    byHead[head] = new List<BlockDef>();
                    heads.Add(head);
                }
                byHead[head].Add(def);
            }
            heads.Sort(StringComparer.OrdinalIgnoreCase);

            // Computed once and captured by every row, so shift-range picks in RowClicked follow
            // the order shown on screen.
            var order = VisibleItemIds();
            foreach (var head in heads)
            {
                var rows = byHead[head];
                var stack = new StackPanel();
                // Three cells per row, matching the face, name and quantity elements passed below.
                var cols = new[] { new Hn.Col("", 38), new Hn.Col("", 0, 1), new Hn.Col("", 72) };
                int placed = 0;
                foreach (var item in rows)
                {
                    var def = item;
                    bool picked = _picks.Contains(def.Id);
                    double qty;
                    string unit;
                    // A null sub asks for the whole item's quantity; any positive amount counts
                    // the row toward its group's "placed" figure.
                    PlacedOf(def, null, out qty, out unit);
                    if (qty > 0) placed++;
                    var dom = DomainOf(def);
                    // A QtyCell is made and stored in _qtyOf only when MixedQtyCell returns null,
                    // so _qtyOf holds only plain quantity cells.
                    var row = Hn.ListRow(this, cols,
                        new UIElement[] { FaceWithDelta(def), NameCell(def, dom), MixedQtyCell(def) ?? (_qtyOf[def.Id] = QtyCell(qty, unit)) },
                        picked, () => RowClicked(def, order), false, ItemGround);
                    row.BorderBrush = new SolidColorBrush(Color.FromRgb(61, 61, 61));
                    // A missing _qtyOf entry therefore marks a mixed row, which gets the taller
                    // minimum height.
                    if (!_qtyOf.ContainsKey(def.Id)) row.MinHeight = MixedRowHeight;
                    row.Focusable = true;
                    row.FocusVisualStyle = null;
                    // Single clicks, and clicks on an action element inside the row, fall through
                    // to the row's normal click. A double-click is consumed, and the pick, repaint
                    // and door opening wait until the mouse button is released.
                    row.PreviewMouseLeftButtonDown += (s, e) =>
                    {
                        if (e.ClickCount < 2 || Hn.OnAct(row, e)) return;
                        e.Handled = true;
                        PressGuard.OpenAfterRelease(row, () =>
                        {
                            PickItem(def.Id);
                            Repaint();
                            OpenDoor(def, null, false);
                        });
                    };
                    row.MouseRightButtonUp += (s, e) =>
                    {
                        // Marked handled so the group's own right-click handler skips it.
                        e.Handled = true;
                        ItemMenu(row, def);
                    };
                    AttachPeek(row, () => RowPeek(def));
                    // The "Added" badge appears only on the row of _addedId, and only until
                    // _addedUntil passes.
                    if (_addedId == def.Id && DateTime.Now < _addedUntil) MarkAdded(row);
                    // BringPickIntoView looks up the picked row in this map.
                    _rowOf[def.Id] = row;
                    stack.Children.Add(row);
                }

                // Fold state is keyed by the head name. It is ignored while find text is present,
                // so matching rows are never hidden inside a folded group.
                var key = "c:" + head;
                // For 5 rows with 2 placed the count reads "5 · 2 placed"; with none placed it
                // reads just "5".
                var group = Hn.Group(this, ScheduleBuilder.Head(head, ScheduleBuilder.Casing.Title),
                    rows.Count + (placed > 0 ? " · " + placed + " placed" : ""), null, stack, false,
                    _folded.Contains(key) && string.IsNullOrEmpty(_find),
                    shut =>
                    {
                        if (shut) _folded.Add(key);
                        else _folded.Remove(key);
                    });
                var shelfRows = rows;
                var shelfPlaced = placed;
                var shelfName = head;
                group.MouseRightButtonUp += (s, e) =>
                {
                    // Skipped when a row already handled the right-click, so the row menu and the
                    // shelf menu never both open.
                    if (e.Handled) return;
                    // The event is marked handled only when ShelfKindMenu reports that it acted.
                    if (ShelfKindMenu(group, shelfName, shelfRows, shelfPlaced)) e.Handled = true;
                };
                ItemHost.Children.Add(group);
            }

            // Receives the whole tab's items, not just those that passed the find filter.
            AddInFlower(onTab);
            if (WholeOnTab)
            {
                ItemHost.Children.Add(new TextBlock
                {
                    Text = "Another row picked now carries the run on with it: the ghost and the ribbon's What change, the way stays.",
                    FontSize = 11,
                    Foreground = B("HnInk3"),
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(8)
                });
            }
            // A one-shot request: it is cleared before scrolling, so later rebuilds keep the
            // user's scroll position.
            if (_scrollToPick)
            {
                _scrollToPick = false;
                BringPickIntoView();
            }
        }

        private void BringPickIntoView()
        {
            Border row;
            // Does nothing when there is no pick or the picked item has no row in the current
            // list.
            if (_pickId == null || !_rowOf.TryGetValue(_pickId, out row) || row == null) return;
            // Queued at Background priority, which runs after layout and render, so the new row is
            // laid out before it is brought into view.
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                try { row.BringIntoView(); }
                catch (Exception ex) { Fault.Note("ProjectItemsWindow — the pick was not scrolled into view", ex); }
            }));
        }

        private void MarkAdded(Border row)
        {
            try
            {
                // The badge needs the row's child to be a Grid; any other layout gets no badge.
                var grid = row.Child as Grid;
                if (grid == null) return;
                var mark = new Border
                {
                    Background = B("HnOk"),
                    CornerRadius = new CornerRadius(2),
                    Padding = new Thickness(6, 0, 6, 0),
                    HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 8, 0),
                    IsHitTestVisible = false,
                    Child = new TextBlock { Text = "Added", FontSize = 10, Foreground = Brushes.Black, FontWeight = FontWeights.SemiBold }
                };
                // Placed over the name column on its right edge. It ignores hit tests, so clicks
                // still reach the row.
                Grid.SetColumn(mark, 1);
                grid.Children.Add(mark);
            }
            catch (Exception ex)
            {
                Fault.Note("ProjectItemsWindow — the Added mark was not drawn", ex);
            }
        }

        private void RowClicked(BlockDef def, List<string> order)
        {
            // A mix row may take over the click entirely.
            if (MixRowClicked(def, order)) return;
            var mods = Keyboard.Modifiers;
            bool ctrl = (mods & ModifierKeys.Control) != 0;
            bool shift = (mods & ModifierKeys.Shift) != 0;
            _said = null;
            if (ctrl || shift)
            {
                // Ctrl toggles and Shift extends, using the on-screen order. While several items
                // are picked, no single item or sub-pick is current.
                _picks.Click(def.Id, ctrl, shift, order);
                if (_picks.Many)
                {
                    _pickId = null;
                    _pickVk = null;
                    _pickLightId = null;
                }
                else
                {
                    _pickId = _picks.Single;
                }
                Repaint();
                // The modifier path returns before CarryRunOn, so only a plain click carries the
                // run on.
                return;
            }

            // Read before PickItem changes _pickId. Clicking the picked item again keeps its
            // variant or light-code choice.
            bool again = def.Id == _pickId && !_picks.Many;
            PickItem(def.Id);
            if (!again)
            {
                var dom = DomainOf(def);
                if (dom == Hard)
                {
                    var variants = VariantsOf(def);
                    // An item with exactly one variant, or one light code below, gets it picked at
                    // once; with several, none is chosen.
                    if (variants.Count == 1) _pickVk = variants[0];
                }
                else if (dom == Light)
                {
                    var codes = LightCodesOf(def);
                    if (codes.Count == 1) _pickLightId = codes[0].Id;
                }
            }
            Repaint();
            CarryRunOn();
        }

        /// <summary>
        /// The second line depends on the domain. Light items show a code count, Hard items a
        /// variant or door-type count (replaced by MixedUses when present), Soft items their common
        /// name, and others a size count, each after the maker where one exists. "drawing now"
        /// overrides all of these. Example: maker text M and two codes give "M  ·  2 codes".
        /// </summary>
        private UIElement NameCell(BlockDef def, string dom)
        {
            var name = Hn.Value(this, def.Name);
            name.TextTrimming = TextTrimming.CharacterEllipsis;
            name.ToolTip = def.Name;
            string line = null;
            var maker = MakerText(def);
            if (dom == Light)
            {
                int codes = LightCodesOf(def).Count;
                var what = codes == 0
                    ? (AllCodesOff(def) ? "every code off" : "comes one way")
                    : codes + (codes == 1 ? " code" : " codes");
                line = string.IsNullOrEmpty(maker) ? what : maker + "  ·  " + what;
            }
            else if (dom == Hard)
            {
                int variants = VariantsOf(def).Count;
                var what = SiteHeadOfItem(def) != null
                    ? SiteElements.SiteDoors.TypesCount(variants)
                    : variants + (variants == 1 ? " variant" : " variants");
                line = string.IsNullOrEmpty(maker) ? what : maker + "  ·  " + what;
                var mixed = MixedUses(def);
                if (mixed != null) line = mixed;
            }
            else if (dom == Soft)
            {
                line = ItemProp(def, "common_name");
            }
            else
            {
                int sizes = 0;
                // If sizes cannot be read, the count stays 0 and no size text is shown.
                try { sizes = SizesOf(def.Id).Count; }
                catch { }
                var what = sizes > 0 ? sizes + (sizes == 1 ? " size" : " sizes") : null;
                // With no size text the maker stands alone; if both are empty the name is shown by
                // itself.
                line = string.IsNullOrEmpty(maker) ? what : what == null ? maker : maker + "  ·  " + what;
            }
            if (DrawingNow(def)) line = "drawing now";

            // A blank second line leaves just the centred name, with no empty text beneath it.
            if (string.IsNullOrWhiteSpace(line))
            {
                name.VerticalAlignment = VerticalAlignment.Center;
                return name;
            }
            return new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                Children =
                {
                    name,
                    new TextBlock
                    {
                        Text = line,
                        FontFamily = new FontFamily("Consolas"),
                        FontSize = 9.5,
                        Foreground = B("HnInk3"),
                        TextTrimming = TextTrimming.CharacterEllipsis,
                        Margin = new Thickness(0, 1, 0, 0)
                    }
                },
                ToolTip = def.Name + "   ·   " + line
            };
        }

        private string MakerText(BlockDef def)
        {
            try
            {
                // Brand and family are used together, trimmed and joined by a space; manufacturer
                // is read only when both are blank. Example: an empty brand and family F give "F".
                var props = PropsOf(def.Id);
                if (props == null) return "";
                string brand, family;
                props.TryGetValue("brand", out brand);
                props.TryGetValue("family", out family);
                brand = (brand ?? "").Trim();
                family = (family ?? "").Trim();
                if (brand.Length > 0 || family.Length > 0) return (brand + " " + family).Trim();
                string manufacturer;
                props.TryGetValue("manufacturer", out manufacturer);
                return (manufacturer ?? "").Trim();
            }
            catch (Exception ex)
            {
                Fault.Note("ProjectItemsWindow — the maker is not shown on the row", ex);
                return "";
            }
        }

        private string ItemProp(BlockDef def, string key)
        {
            // Returns a trimmed value, or "" for a null item, an empty key, a missing key, a null
            // value or a failed read.
            if (def == null || string.IsNullOrEmpty(key)) return "";
            try
            {
                var props = PropsOf(def.Id);
                string value;
                return props != null && props.TryGetValue(key, out value) && value != null ? value.Trim() : "";
            }
            catch (Exception ex)
            {
                Fault.Note("ProjectItemsWindow — the item's \"" + key + "\" was not read", ex);
                return "";
            }
        }

        private UIElement Chip(Problem p)
        {
            // The callback passes the chip's key to ShowHealthRequested; errors thrown by that
            // handler are logged, not passed on.
            return DeltaChip.Make(p, key =>
            {
                try
                {
                    if (ShowHealthRequested != null) ShowHealthRequested(key);
                }
                catch (Exception ex)
                {
                    Fault.Note("ProjectItemsWindow — Project Health did not open", ex);
                }
            });
        }

        private void ReadDelta()
        {
            // Cleared first, so a DeltaFindings that throws leaves no findings rather than stale
            // ones, and every Δ lookup then returns null.
            _delta = null;
            try
            {
                if (DeltaFindings != null) _delta = DeltaFindings();
            }
            catch (Exception ex)
            {
                Fault.Note("ProjectItemsWindow — the Δ findings were not read", ex);
            }
        }

        private Problem DeltaAt(string defId, string variantKey)
        {
            // Item id and variant key must match exactly, with null read as "". A null variantKey
            // therefore matches only findings that have no variant; findings without a Family are
            // ignored.
            if (_delta == null || string.IsNullOrEmpty(defId)) return null;
            var hits = new List<Problem>();
            foreach (var p in _delta)
            {
                if (p == null || p.Family == null) continue;
                if (string.Equals(p.ItemId ?? "", defId, StringComparison.Ordinal)
                    && string.Equals(p.VariantKey ?? "", variantKey ?? "", StringComparison.Ordinal))
                    hits.Add(p);
            }
            return DeltaChip.Worst(hits);
        }

        /// <summary>
        /// Collects only findings filed under some variant of the item, never those on the item
        /// itself.
        /// </summary>
        private Problem DeltaUnder(string defId)
        {
            if (_delta == null || string.IsNullOrEmpty(defId)) return null;
            var hits = new List<Problem>();
            foreach (var p in _delta)
            {
                if (p == null || p.Family == null) continue;
                if (string.Equals(p.ItemId ?? "", defId, StringComparison.Ordinal) && !string.IsNullOrEmpty(p.VariantKey))
                    hits.Add(p);
            }
            return DeltaChip.Worst(hits);
        }

        private Problem DeltaAtLightCode(string defId, string code)
        {
            if (_delta == null || string.IsNullOrEmpty(defId) || string.IsNullOrEmpty(code)) return null;
            var hits = new List<Problem>();
            foreach (var p in _delta)
            {
                if (p == null || p.Family == null) continue;
                if (!string.Equals(p.ItemId ?? "", defId, StringComparison.Ordinal)) continue;
                string keyCode, second, third, fourth;
                // Only the first part of the split variant key is compared with the code, and case
                // is ignored.
                CountEngine.SplitVariantKey(p.VariantKey ?? "", out keyCode, out second, out third, out fourth);
                if (string.Equals(keyCode ?? "", code, StringComparison.OrdinalIgnoreCase)) hits.Add(p);
            }
            return DeltaChip.Worst(hits);
        }

        private UIElement FaceWithDelta(BlockDef def)
        {
            var face = Face(def);
            Problem worst = null;
            try
            {
                // An item-level finding takes precedence; the worst variant finding is used only
                // when the item itself has none.
                worst = DeltaAt(def.Id, null) ?? DeltaUnder(def.Id);
            }
            catch (Exception ex)
            {
                Fault.Note("ProjectItemsWindow — the item's Δ was not asked for", ex);
            }
            var chip = Chip(worst);
            // With no finding to show, the bare face is returned without a wrapping grid.
            if (chip == null) return face;
            var host = new Grid { Children = { face } };
            var mark = (FrameworkElement)chip;
            mark.HorizontalAlignment = HorizontalAlignment.Right;
            mark.VerticalAlignment = VerticalAlignment.Bottom;
            // The chip is pinned to the face's bottom-right corner and nudged one pixel outward.
            mark.Margin = new Thickness(0, 0, -1, 0);
            host.Children.Add(mark);
            return host;
        }

        private UIElement Face(BlockDef def)
        {
            // The frame is returned even when no picture loads, so every row keeps the same face
            // size.
            var frame = new Border
            {
                Width = 26,
                Height = 26,
                Margin = new Thickness(0, 2, 0, 2),
                Background = new SolidColorBrush(Color.FromRgb(27, 30, 28)),
                BorderBrush = B("HnEdge"),
                BorderThickness = new Thickness(1),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            try
            {
                var path = PictureOf(def);
                if (!string.IsNullOrEmpty(path))
                {
                    // A missing path, a null image from the cache or an exception all leave the
                    // frame empty; an exception is also logged.
                    var source = ImageCache.Get(path, 160);
                    if (source != null)
                    {
                        var img = new Image { Source = source, Stretch = Stretch.Uniform, Margin = new Thickness(1), SnapsToDevicePixels = true };
                        RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.HighQuality);
                        frame.Child = img;
                    }
                }
            }
            catch (Exception ex)
            {
                Fault.Note("ProjectItemsWindow — an item's face is blank", ex);
            }
            return frame;
        }
    }
}
