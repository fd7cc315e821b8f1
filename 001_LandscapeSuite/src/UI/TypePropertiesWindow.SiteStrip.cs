/*
 * Builds the host strip of a site element's type window and draws its section and plan pictures.
 * ShelfTypes collects pick types from the placing run, then the block's declared and allocated
 * variants that carry a site card, then the current variant, and sorts them by code. The result is
 * cached in _strip. SiteStrip shows them as clickable tiles that replace this window with the
 * chosen type's window. On a fence, AddGate declares a gate variant, tells open Project Items
 * windows, and reopens on the gate. MadeByTheButton, TakeBackNewGate and KeepNewGate share
 * _newGate, _savedOnce and _newCard, so a gate made here is removed again if its window closes
 * unsaved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Core.Placing;
using LandscapeSuite.Core.Types;
using LandscapeSuite.Data;
using LandscapeSuite.Drawing;
using SiteElements = LandscapeSuite.Core.SiteElements;

namespace LandscapeSuite.UI
{
    /// <summary>
    /// The per-type properties window.
    /// </summary>
    public partial class TypePropertiesWindow : Window
    {
        /// <summary>
        /// The shelf's pick types for the host strip, read once and kept.
        /// </summary>
        private List<StripType> ShelfTypes()
        {
            // The list is built once per window and then returned as it is, even if an exception
            // stopped it partway, because _strip is assigned before the try.
            if (_strip != null) return _strip;
            _strip = new List<StripType>();
            try
            {
                // An empty shelf lets only this block's own pick types through the filter below.
                var shelf = HardKind.ShelfOfItem(_def.Id) ?? "";
                // A null Types delegate or a null result both count as no placing types.
                var placing = PlacingRun.Types != null ? PlacingRun.Types() : null;
                if (placing == null) placing = new List<PlacingType>();
                foreach (var tt in placing)
                {
                    // Entries without a pick or an item id cannot be named or opened, so they are
                    // skipped.
                    if (tt == null || string.IsNullOrEmpty(tt.Pick) || string.IsNullOrEmpty(tt.ItemId))
                        continue;
                    var tt2 = tt;
                    // Only this block's own pick types and those of its shelf-mates.
                    if (tt.ItemId != _def.Id && (shelf.Length == 0
                        || HardKind.ShelfOfItem(tt.ItemId) != shelf)) continue;
                    // Deduplicates on the (item id, pick) pair, so when the placing list repeats a
                    // type only its first entry is kept.
                    if (_strip.Any(x => x.Def.Id == tt2.ItemId && x.Key == tt2.Pick)) continue;
                    // The window's own definition is reused for this block; a shelf-mate whose
                    // definition cannot be found is dropped.
                    var d = tt.ItemId == _def.Id ? _def : Db.BlockJobFirst(tt.ItemId);
                    if (d == null) continue;
                    _strip.Add(new StripType { Def = d, Key = tt.Pick, Code = tt.Code ?? "",
                        Name = StripNameOf(d, tt.Pick) });
                }
                // …and the block's declared and allocated variants that carry a site card.
                foreach (var k in (Db.GetDeclaredVariants(_def.Id) ?? new List<string>())
                    .Concat(Db.GetAllocatedVariants(_def.Id) ?? new List<string>()))
                {
                    // Declared and allocated lists may overlap each other and the placing types;
                    // this check keeps each key once for this block.
                    if (string.IsNullOrEmpty(k) || _strip.Any(x => x.Def.Id == _def.Id && x.Key == k))
                        continue;
                    // Only variants whose site card text is non-empty join the strip.
                    if (SiteCardOf(_def, k).Length == 0) continue;
                    _strip.Add(new StripType { Def = _def, Key = k, Code = Code(k) ?? "",
                        Name = StripNameOf(_def, k) });
                }
                // The current variant is always on the strip even when nothing above added it. It
                // is put first, but the sort below still decides where it ends up.
                if (!_strip.Any(x => x.Def.Id == _def.Id && x.Key == _vk))
                    _strip.Insert(0, new StripType { Def = _def, Key = _vk, Code = Code(_vk) ?? "",
                        Name = StripNameOf(_def, _vk) });
                // Ordinal sort on code. Empty codes sort as "~" (0x7E), which comes after digits
                // and letters, so codeless types go last. With codes "W2", "W10" and "", the order
                // is W10, W2, then the codeless one. OrderBy is stable, so equal codes keep the
                // order in which they were added.
                _strip = _strip.OrderBy(x => string.IsNullOrEmpty(x.Code) ? "~" : x.Code,
                    StringComparer.Ordinal).ToList();
            }
            catch (Exception ex) { Fault.Note("TypePropertiesWindow — the shelf's types were not read", ex); }
            // After a failure this is whatever had been added before the exception was noted.
            return _strip;
        }

        /// <summary>A pick type's name — a saved variant's own type name, else the
        /// block's.</summary>
        private static string StripNameOf(BlockDef d, string key)
        {
            // Stays empty when the variant has no saved values, no type_name, or the read throws;
            // NameOf then chooses from the block name and key.
            var saved = "";
            try
            {
                string job;
                var v = Db.VariantValsOf(d.Id, key, out job);
                saved = (v != null && v.TryGetValue("type_name", out var tn)) ? (tn ?? "") : "";
            }
            catch (Exception ex) { Fault.Note("TypePropertiesWindow — a type's name was not read", ex); }
            return SiteElements.SiteDoors.NameOf(d.Name, saved, key);
        }

        /// <summary>The host strip: the shelf's other types, each tab a button. A fence's strip also
        /// gets a button that adds a gate.</summary>
        private UIElement SiteStrip()
        {
            // A channel with a family shows the family's strip instead.
            if (_siteCard == "Channel" && _family != null) return FamilyStrip();

            var others = ShelfTypes();
            var grid = new System.Windows.Controls.Primitives.UniformGrid { Columns = 3, Margin = new Thickness(4) };
            // Only the first nine types fit the 3×3 grid, but the group header below still counts
            // them all.
            foreach (var tt in others.Take(9))
            {
                var tt2 = tt;
                // The tile for the type this window already shows is drawn as selected and gets no
                // click handler.
                var here = tt.Def.Id == _def.Id && tt.Key == _vk;
                var tb = new TextBlock
                {
                    Text = (string.IsNullOrEmpty(tt.Code) ? "—" : tt.Code) + " · " + tt.Name,
                    FontSize = 10.5, HorizontalAlignment = HorizontalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis, Foreground = here ? B("HnSelInk") : B("HnInk2")
                };
                var b = new Border
                {
                    Child = tb, Margin = new Thickness(2), Padding = new Thickness(3, 5, 3, 5), BorderThickness = new Thickness(1),
                    BorderBrush = here ? B("HnSelEdge") : B("HnEdge"),
                    Background = here ? B("HnSel") : B("HnSunken"),
                    ToolTip = tt.Name + " · " + ProjectItemsWindow.VariantWords(tt.Key)
                };
                if (!here)
                {
                    b.Cursor = System.Windows.Input.Cursors.Hand;
                    b.MouseLeftButtonUp += (o, e) =>
                    {
                        // Switching would close this window and lose the draft, so a changed draft
                        // blocks the switch and names the wanted type by code, or by name when it
                        // has no code.
                        if (_draft.Changed)
                        {
                            Say("Save or give back the changes first: then " + (string.IsNullOrEmpty(tt2.Code) ? tt2.Name : tt2.Code)
                                + " opens.", true); return;
                        }
                        // The owner is read before Close so the replacement window opens under the
                        // same owner.
                        var w = Owner;
                        Close();
                        Open(w, tt2.Def, tt2.Key, _onSaved);
                    };
                }
                grid.Children.Add(b);
            }
            // Gates share the fence caption because a gate is a type on its fence's shelf.
            var caption = _siteCard == "Planter" ?  "the shelf's planters" :  _siteCard == "Wall" ? "the shelf's walls" :  _siteCard == "Fence" || _siteCard == "Gate" ? "the fence and its gates" : "the shelf's types";
            UIElement strip = grid;
            // Only a fence gets the add-gate button; the plain grid is wrapped in a stack so the
            // button sits under it.
            if (_siteCard == "Fence")
            {
                var stack = new StackPanel { Children = { grid } };
                var gb = Hn.BtnSmall(this, "＋ A Gate for This Fence…", AddGate);
                gb.HorizontalAlignment = HorizontalAlignment.Left;
                gb.Margin = new Thickness(6, 2, 0, 4);
                gb.ToolTip = "A gate is its own type on this fence's shelf, clicked onto the run: the fence opens round it and counts it. Makes one 1200 wide at the fence's height and opens its Gate Card.";
                stack.Children.Add(gb);
                strip = stack;
            }
            // Singular "type" only when exactly one type is listed.
            return Hn.Group(this, "On Its Shelf", others.Count + (others.Count == 1 ?  " type" :  " types") + " · " + caption, null, strip);
        }

        /// <summary>'＋ A Gate for This Fence…' — declares a gate variant on this block and opens the
        /// gate's own window; a gate made here is taken back if that window closes unsaved.</summary>
        private void AddGate()
        {
            // Same guard as the tiles: the window is about to be replaced, so unsaved draft
            // changes must be dealt with first. TrimStart drops the "＋" and space from the button
            // label.
            if (_draft.Changed)
            {
                Say("Save or give back the changes first: then " + "＋ A Gate for This Fence…".TrimStart('＋', ' ') + " opens."
                    , true);
                return;
            }
            string key;
            // The gate key is derived from the fence's current variant and the draft's present
            // values; if that throws, nothing is declared.
            try { key = SiteElements.GateDoor.KeyFor(_vk, _draft.Now()); }
            catch (Exception ex) { Fault.Note("TypePropertiesWindow — the gate's type was not worked out", ex); Say("The gate was not made: " + ex.Message, true); return; }
            var already = false;
            try
            {
                // Compared ordinally. When the gate is already declared, no new variant is added;
                // the flow just reopens on it and does not mark it for take-back, so Cancel cannot
                // remove an existing gate.
                already = (Db.GetDeclaredVariants(_def.Id) ?? new List<string>()).Any(k =>
                    string.Equals(k, key, System.StringComparison.Ordinal));
                if (!already) Db.AddBlockVariant(_def.Id, key);
            }
            catch (Exception ex) { Fault.Note("TypePropertiesWindow — the gate's type was not declared", ex); Say("The gate was not made: " + ex.Message, true); return; }
            var saidLine = already
                ?  "This fence's gate: its Gate Card."
                :  "Added · a gate for " + _def.Name + " — " + ProjectItemsWindow.VariantWords(key)
                    + ". It takes its schedule code the first time it is drawn.";
            if (!already)
            {
                // Open Project Items windows hear of the new gate.
                try
                {
                    // Application.Current can be null, so it is checked; only loaded Project Items
                    // windows are told about the new gate.
                    var anyApp = Application.Current;
                    if (anyApp != null)
                        foreach (var w in anyApp.Windows)
                            if (w is ProjectItemsWindow pi && pi.IsLoaded) pi.VariantMade(_def, key, saidLine);
                }
                catch (Exception ex) { Fault.Note("TypePropertiesWindow — Project Items did not hear of the new gate", ex); }
            }
            // The owner is captured before this window closes so the gate window takes its place.
            // If Open returns null, no message or take-back marking happens.
            var owner = Owner;
            Hn.CloseQuietly(this);
            var w2 = Open(owner, _def, key, _onSaved);
            if (w2 == null) return;
            // The gate came into being here: Cancel takes it back.
            if (!already) w2.MadeByTheButton();
            w2.Say(already ? saidLine :  saidLine + " Save keeps it; Cancel takes it back.", false);
        }

        /// <summary>Marks the window as showing a type made by a button, naming its card.</summary>
        internal void MadeByTheButton(string card) { _newCard = card ?? ""; MadeByTheButton(); }

        /// <summary>Shows a line of words in the window.</summary>
        internal void SayLine(string words) { Say(words, false); }

        /// <summary>Marks the window as showing a type made by a button: closing it unsaved takes
        /// the type back.</summary>
        internal void MadeByTheButton()
        {
            _newGate = true;
            // The take-back is tied to the window's Closed event, so it runs however the window is
            // closed. KeepNewGate changes the flags before closing so the check can see the save.
            Closed += (s, e) => TakeBackNewGate();
            FootSite();
        }

        private void TakeBackNewGate()
        {
            // TakesBack decides from the two flags. KeepNewGate sets _savedOnce and clears
            // _newGate, which is the path that keeps a saved type.
            if (!SiteElements.GateDoor.TakesBack(_newGate, _savedOnce)) return;
            // The flag is cleared before removal, so even if removal fails the take-back is not
            // tried a second time.
            _newGate = false;
            string line;
            try
            {
                // The variant is removed first. A failure to clear its hatches is only noted, but
                // a failure to remove the variant returns early: no Project Items notice and no
                // line are written.
                Db.RemoveBlockVariant(_def.Id, _vk);
                // The taken-back gate's own hatches go too.
                try { Db.ClearBlockHatches(_def.Id, _vk); }
                catch (Exception ex) { Fault.Note("TypePropertiesWindow — the taken-back gate's hatches stay", ex); }
            }
            catch (Exception ex) { Fault.Note("TypePropertiesWindow — the unsaved gate was not taken back", ex); return; }
            // An empty _newCard means a gate made by AddGate; otherwise the line names the card
            // that MadeByTheButton(card) recorded.
            line = _newCard.Length == 0 ?  SiteElements.GateDoor.TakenBackLine(_def.Name) :  SiteElements.SiteDoors.TakenBackLine(_newCard, _def.Name);
            try
            {
                var anyApp = Application.Current;
                if (anyApp != null)
                    foreach (var w in anyApp.Windows)
                        if (w is ProjectItemsWindow pi && pi.IsLoaded) pi.VariantTakenBack(_def, _vk, line);
            }
            catch (Exception ex) { Fault.Note("TypePropertiesWindow — Project Items did not hear the gate was taken back", ex); }
            WriteLine(line);
        }

        /// <summary>Save kept it: tells the opener, writes a line that the gate is kept and closes
        /// the window quietly.</summary>
        private void KeepNewGate()
        {
            // Both flags are set before the quiet close, so the Closed handler's TakesBack check
            // sees the type as saved and leaves it.
            _savedOnce = true;
            _newGate = false;
            // A failing opener callback is only noted, so the save line is still written and the
            // window still closes.
            try { if (_onSaved != null) _onSaved(); }
            catch (Exception ex) { Fault.Note("TypePropertiesWindow — its opener did not follow the save", ex); }
            WriteLine(Title + " saved: " + SiteElements.GateDoor.StripName(_def.Name, _vk) + " is kept.");
            Hn.CloseQuietly(this);
        }

        /// <summary>The fill of a section part by its role.</summary>
        private Brush RoleFill(string role, SiteElements.SiteCard card) =>
            role == "body" ?  B("HnSel") :  role == "seat" || role == "coping" || role == "grating" || role == "cover" ?  B("HnSelEdge") :  role == "haunch" || role == "footing" || role == "bed" ?  B("HnSunken") :  role == "clad" ?  new SolidColorBrush(Color.FromRgb(0x9A, 0x8F, 0x80)) :  role == "soil" ?  new SolidColorBrush(Color.FromArgb(0x5A, 0x8B, 0x6A, 0x3E)) :  role == "fill" ?  new SolidColorBrush(Color.FromArgb(0x3C, 0xB0, 0xA0, 0x80)) :  role == "post" || role == "outlet" || role == "plate" ?  B("HnInk3") :  role == "slab" ?  B("HnSunken") :  Brushes.Transparent;

        /// <summary>
        /// Maps a part's role to its outline colour; dpc, weep and water share one blue, and
        /// unlisted roles use HnInk.
        /// </summary>
        private Brush RoleStroke(string role) =>
            role == "dpc" ?  new SolidColorBrush(Color.FromRgb(0x6F, 0xB6, 0xF0)) :  role == "membrane" ?  B("HnAmber") :  role == "weep" ?  new SolidColorBrush(Color.FromRgb(0x6F, 0xB6, 0xF0)) :  role == "ground" ?  B("HnInk2") :  role == "water" ?  new SolidColorBrush(Color.FromRgb(0x6F, 0xB6, 0xF0)) :  role == "fabric" ?  B("HnInk3") :  B("HnInk");

        private UIElement SiteSection(SiteElements.SiteCard card, string code)
        {
            var cv = new Canvas { Width = 360, Height = 300, Background = B("HnShot"), ClipToBounds = true };
            SectionOf(card, code, out var parts, out var words, out var words2);
            var pts = parts.SelectMany(p => p.Pts).ToList();
            if (pts.Count > 0)
            {
                var minX = pts.Min(p => p.X);
                var maxX = pts.Max(p => p.X);
                var minY = pts.Min(p => p.Y);
                var maxY = pts.Max(p => p.Y);
                // k fits the parts' extent into a 330×228 area. Math.Max(1, …) avoids dividing by
                // zero when the extent is flat. A section 1000 wide and 600 high gives k =
                // min(0.33, 0.38) = 0.33 and ox = 15, so it spans 330 px across and 198 px down.
                var k = Math.Min(330 / Math.Max(1, maxX - minX), 228 / Math.Max(1, maxY - minY));
                var ox = 15 + (330 - (maxX - minX) * k) / 2;
                // Y is flipped so larger Y draws higher; the top edge sits at 52 px, below the two
                // text lines placed at 4 and 18.
                Func<LayPt, Point> at = p => new Point(ox + (p.X - minX) * k, 52 + (maxY - p.Y) * k);
                // Filled parts first (soil, footing, the body), open runs over them.
                foreach (var p in parts.Where(x => x.Closed).OrderBy(x => x.Role == "soil" || x.Role == "fill" ? 0 : x.Role == "footing" || x.Role == "bed" || x.Role == "haunch" ? 1 : 2))
                {
                    var poly = new System.Windows.Shapes.Polygon { Fill = RoleFill(p.Role, card), Stroke = RoleStroke(p.Role), StrokeThickness = p.Role == "soil" || p.Role == "fill" ? .5 : 1,   ToolTip = p.Role };
                    if (p.Role == "fill") poly.StrokeDashArray = new DoubleCollection { 2, 2 };
                    foreach (var pt in p.Pts) poly.Points.Add(at(pt));
                    cv.Children.Add(poly);
                }
                // Open runs are added after every filled part so lines such as the dpc and
                // membrane stay visible on top.
                foreach (var p in parts.Where(x => !x.Closed))
                {
                    var line = new System.Windows.Shapes.Polyline { Stroke = RoleStroke(p.Role), StrokeThickness = p.Role == "dpc" || p.Role == "water" ? 2 : 1.2,   ToolTip = p.Role };
                    if (p.Role == "membrane" || p.Role == "ground") line.StrokeDashArray = new DoubleCollection { 4, 2 };
                    foreach (var pt in p.Pts) line.Points.Add(at(pt));
                    cv.Children.Add(line);
                }
            }
            // Text is limited to 344 px and trimmed with an ellipsis so it stays inside the
            // 360-wide canvas.
            Action<double, double, string, Brush> text = (x, y, w2, br) =>
            {
                var tb = new TextBlock { Text = w2, FontSize = 10.5, Foreground = br, MaxWidth = 344,   TextTrimming = TextTrimming.CharacterEllipsis };
                Canvas.SetLeft(tb, x); Canvas.SetTop(tb, y); cv.Children.Add(tb);
            };
            text(8, 4, words, B("HnInk2"));
            if (!string.IsNullOrEmpty(words2)) text(8, 18, words2, B("HnInk3"));
            return new Border { Padding = new Thickness(6), Child = cv };
        }

        /// <summary>The card's section parts and its two lines of words.</summary>
        private void SectionOf(SiteElements.SiteCard card, string code,
            out List<SiteElements.SectionPart> parts, out string words, out string words2)
        {
            // The wall's chosen coping, resolved to its variant code.
            string copingCode = null;
            // Only a wall card with a chosen coping gets a coping code; a missing definition or
            // any exception leaves it null before the section is built.
            if (card is SiteElements.WallCard wc && wc.CopingPart.Set)
            {
                try
                {
                    var cd = Db.BlockJobFirst(wc.CopingPart.ItemId);
                    copingCode = cd == null ? null : VariantCode.Of(cd, wc.CopingPart.VariantKey);
                }
                catch { copingCode = null; }
            }
            SiteElements.SiteSection.Of(card, copingCode, out parts, out words, out words2);
        }

        private UIElement SitePlan(SiteElements.SiteCard card)
        {
            var cv = new Canvas { Width = 360, Height = 300, Background = B("HnShot"), ClipToBounds = true };
            Action<double, double, string, Brush> text = (x, y, w, br) =>
            {
                var tb = new TextBlock { Text = w, FontSize = 10.5, Foreground = br, MaxWidth = 344, TextTrimming = TextTrimming.CharacterEllipsis };
                Canvas.SetLeft(tb, x); Canvas.SetTop(tb, y); cv.Children.Add(tb);
            };
            try
            {
                // Each card kind is tested on its own; a card matching none of these leaves the
                // canvas blank.
                if (card is SiteElements.WallCard w) WallPlan(cv, w, text);
                if (card is SiteElements.FenceCard f) FencePlan(cv, f, text);
                if (card is SiteElements.GateCard ga) GatePlanPicture(cv, ga, text);
                if (card is SiteElements.ChannelCard ch) ChannelPlan(cv, ch, text);
                if (card is SiteElements.PlanterCard p) PlanterPlan(cv, p, text);
            }
            catch (Exception ex) { Fault.Note("TypePropertiesWindow — the plan was not drawn", ex); text(8, 6, "the plan could not be drawn: " + ex.Message, B("HnInk3")); }
            return new Border { Padding = new Thickness(6), Child = cv };
        }

        /// <summary>The drawn run's own length when one is on the drawing, else the fallback;
        /// millimetres, for the plan's scale.</summary>
        private double SampleRunMm(double fallback)
        {
            try
            {
                double m = 0;
                // Sums the lengths of counted rows for this block whose variant key is among
                // FamilyKeys, so the whole family's drawn run counts.
                var mine = FamilyKeys();
                foreach (var r in LiveCount.Rows() ?? new List<CountRow>())
                    if (r != null && CountEngine.RowIs(r, _def)
                        && mine.Contains(CountEngine.VariantKey(r.Variant) ?? "")) m += r.LengthM;
                // The metre total goes through BillUnits.Len and is multiplied by 304.8 when
                // imperial, else 1000, then capped at 60000 mm. For example, a metric Len of 12.5
                // draws as 12500.
                if (m > 0) return Math.Min(BillUnits.Len(m) * (BillUnits.Imperial() ? 304.8 : 1000), 60000);
            }
            catch (Exception ex) { Fault.Note("TypePropertiesWindow — the drawn run's length was not read; the plan draws a sample", ex); }
            return fallback;
        }

        // A wall's run in plan: the body, amber movement joints, seat ticks and blue weep holes.
        private void WallPlan(Canvas cv, SiteElements.WallCard w, Action<double, double, string, Brush> text)
        {
            // Used when nothing is drawn: 24000 for a wall with seats, else three joint spacings
            // (6000 when unset) clamped to 12000–30000. JointsEvery 5000 gives 15000, unset gives
            // 18000, and 12000 gives 36000, clamped to 30000.
            var drawn = SampleRunMm(w.Seat ? 24000 : Math.Max(12000, Math.Min(30000,   (w.JointsEvery > 0 ? w.JointsEvery : 6000) * 3)));
            var scale = 330.0 / drawn;
            var y0 = 150.0;
            // Wall thickness is exaggerated six times, with a 6 px minimum, so it stays visible. T
            // 200 on a 15000 run gives 200 × 0.022 × 6 = 26.4 px.
            var thk = Math.Max(6, w.T * scale * 6);
            var body = new System.Windows.Shapes.Rectangle
            {
                Width = drawn * scale, Height = thk, Fill = B("HnSel"), Stroke = B("HnInk"), StrokeThickness = 1
            };
            Canvas.SetLeft(body, 15); Canvas.SetTop(body, y0); cv.Children.Add(body);
            var joints = w.JointsOn(drawn);
            for (int i = 1; i <= joints; i++)
            {
                // Joints are spaced evenly into joints + 1 panels; two joints on 18000 fall at
                // 6000 and 12000.
                double x = 15 + drawn * i / (joints + 1) * scale;
                cv.Children.Add(new System.Windows.Shapes.Line { X1 = x, Y1 = y0 - 6, X2 = x, Y2 = y0 + thk + 6,   Stroke = B("HnAmber"), StrokeThickness = 1.6 });
            }
            var seats = w.Seats(drawn);
            // Tick drawing is capped at 200 seats; ticks go every SeatEvery from the start, seats
            // − 1 of them.
            if (seats > 0 && seats <= 200)
                for (int i = 1; i < seats; i++)
                {
                    double x = 15 + w.SeatEvery * i * scale;
                    cv.Children.Add(new System.Windows.Shapes.Line { X1 = x, Y1 = y0 + 1, X2 = x, Y2 = y0 + thk - 1,   Stroke = B("HnInk3"), StrokeThickness = .6 });
                }
            var weeps = w.WeepsOn(drawn);
            if (weeps > 0 && weeps <= 200)
                for (int i = 0; i < weeps; i++)
                {
                    // Each weep is centred in an equal slot; four weeps on 12000 sit at 1500,
                    // 4500, 7500 and 10500.
                    double x = 15 + (i + 0.5) * drawn / weeps * scale;
                    var dot = new System.Windows.Shapes.Ellipse { Width = 3, Height = 3, Fill = RoleStroke("weep") };
                    Canvas.SetLeft(dot, x - 1.5); Canvas.SetTop(dot, y0 + thk + 3); cv.Children.Add(dot);
                }
            text(8, 4, "A " + BillUnits.LenFromMm(drawn).ToString("0.00", Inv) + " " + BillUnits.LenWord() +  " run of it" + (joints > 0 ? ": " + (joints + 1) + " panels of " + MadeUnits.Words(drawn / (joints + 1)) :
                    ": one panel, no joints"), B("HnInk2"));
            var legend = new List<string>();
            if (joints > 0) legend.Add(joints + (joints == 1 ? " movement joint" : " movement joints") + " (amber)");
            if (seats > 0) legend.Add(w.SeatsWords(drawn));
            // Any Retains value other than "a" is reported as Face B.
            if (weeps > 0) legend.Add(weeps + " weep holes on " + (w.Retains == "a" ? "Face A" : "Face B"));
            if (legend.Count > 0) text(8, 18, string.Join(" · ", legend.ToArray()), B("HnInk3"));
            // Face A is labelled below the body and Face B above it.
            text(15, y0 + thk + 12, "Face A", B("HnInk3"));
            text(15, y0 - 18, "Face B", B("HnInk3"));
        }

        /// <summary>The width of the shelf's first gate for the fence's plan; 0 when there is none
        /// or it cannot be read.</summary>
        private double ShelfGateMm()
        {
            try
            {
                foreach (var tt in ShelfTypes())
                {
                    // The first shelf type whose key word is "Gate", in any case, supplies the
                    // width. This reads ShelfTypes, so it builds the cache if it is not already
                    // built.
                    if (!string.Equals(HardKind.KeyWord(tt.Key), "Gate",
                        System.StringComparison.OrdinalIgnoreCase)) continue;
                    string gjob;
                    return SiteElements.GateCard.Of(tt.Key, Db.VariantValsOf(tt.Def.Id, tt.Key, out gjob)).W;
                }
            }
            catch (Exception ex) { Fault.Note("TypePropertiesWindow — the shelf's gate was not read", ex); }
            return 0;
        }

    }
}
