using LandscapeSuite.Core;
using LandscapeSuite.Core.Placing;
using LandscapeSuite.Core.Types;
using LandscapeSuite.Data;
using LandscapeSuite.Drawing;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;

namespace LandscapeSuite.UI
{
    public partial class ProjectItemsWindow : Window
    {
        private void EnsurePane()
        {
            if (_pane != null) return;
            var um = "mm";
            try { if (UnitNow != null) um = UnitNow() ?? "mm"; }
            catch (Exception ex) { Fault.Note("ProjectItemsWindow — the drawing's unit", ex); }
            _pane = new WayPane("place", null, null, um);
            // the warning line follows the run: its refusals say what to do
            _pane.FootSaid += (line, amber) =>
            {
                // only a live or handed-off run speaks through this line
                if (!_pane.Running && !_pane.HandedOff) return;
                if (string.IsNullOrEmpty(line)) return;
                _said = null;
                Say(line, amber);
            };
            _pane.StateChanged += FollowPane;
            // a path's ask: shrink to the plants to pick; the pane is
            // this window's, so the way there is the plain ask
            _pane.PlantsAsked += forWhat => PickForMix(forWhat);
            _pane.Shown += () =>
            {
                if (_midRunAct != null && WholeOnTab)
                    _midRunAct.Text = PlacingTab.MidRunFoot(_pane.ActWords);
            };
            try { PaneMade?.Invoke(_pane); }
            catch (Exception ex) { Fault.Note("ProjectItemsWindow — the runs did not take the way", ex); }
        }

        private void ForgetWayTypes() { _wayTypes.Clear(); }

        // the pick a type is made from, by the item's domain
        private string CurrentPick(BlockDef def)
        {
            var dom = DomainOf(def);
            if (dom == Light) return _pickLightId ?? "";
            if (dom == Hard) return _pickVk ?? "";
            // furniture's sizes are its own state — never a soft size map
            if (dom == Furn) return PickedSizeId(def) ?? "";
            return SoftSizeOf(def);
        }

        // The placing facts of a block, memoized per item + pick + kind
        // so the count area, the hover tag, and every act do not re-fold
        // the same facts per draw.
        internal PlacingType WayType(BlockDef def)
        {
            if (def == null) return null;
            var pick = CurrentPick(def);
            var kind = ItemKind(def);
            // The cache key folds in the item, its current pick and its kind. When the pick
            // changes, the next read builds a fresh type under a new key, and the old entry is
            // never evicted here.
            var key = def.Id + "|" + pick + "|" + kind;
            // A null result is cached too, so an item with no type is not rebuilt on every draw
            // until the pick changes.
            if (_wayTypes.TryGetValue(key, out var cached)) return cached;
            var t = BasicType(def, pick, kind);
            // an item's geometry is data, not code: the facts layer
            // resolves it
            if (t != null && ResolveType != null)
            {
                // A null from the facts layer keeps the basic type. A throw is noted, and the
                // basic type goes on unresolved.
                try { t = ResolveType(t) ?? t; }
                catch (Exception ex) { Fault.Note("ProjectItemsWindow — " + def.Name + "'s drawing facts", ex); }
            }
            // the type's article code and its placed count travel in the type
            if (t != null)
            try
            {
                var scale = DomainOf(def);
                // Only a Hard item's pick is a variant key. A Light item's line comes from its
                // picked code, and a Soft or Furn item has neither.
                var vk = scale == Hard ? pick : null;
                var lightLine = vk ?? (scale == Light && PickedCode(def) != null
                    ? Core.CountEngine.LightVariantKey(PickedCode(def)) : null);
                if (string.IsNullOrWhiteSpace(t.Code))
                {
                    // only a Soft plant, read from the same way's picked size
                    var plantSoft = scale == Soft;
                    // The no-size code is only a fallback for a Soft plant that has no size picked
                    // or fewer than two sizes. A plant with several sizes and a real pick never
                    // falls back to its bare identity.
                    var sizeNoneButSomeExist = plantSoft &&
                        (string.IsNullOrEmpty(pick) || SizesOf(def.Id).Count < 2);
                    t.Code = CodeOf(def, plantSoft ? TypeCodes.PlantKey(pick)
                                                   : (lightLine ?? ""))
                             // No size pick: the item's own no-size
                             // identity.
                             ?? (sizeNoneButSomeExist ? CodeOf(def, "") : null)
                             ?? "";
                }
                // the count placed so far, read from the drawing
                if (t.Placed <= 0 && string.IsNullOrEmpty(t.PlacedWords))
                {
                    PlacedOf(def, lightLine, out double n, out string u);
                    // A count in "no." goes in as a number, and any other unit as text such as
                    // "12.5 m²". A zero in another unit leaves both empty.
                    if (u == "no.")
                        t.Placed = n;                                // numeric count
                    else if (n > 0)
                        t.PlacedWords = Num(n) + " " + u;            // real placed text
                }
            }
            catch (Exception ex) { Fault.Note("ProjectItemsWindow — the type's code and count", ex); }
            _wayTypes[key] = t;
            return t;
        }

        // the item as the open way's type describes it: exactly what this
        // window says (soft pick, or Light's mounting, or Hard's variant)
        // is what the run's panel and the way's line are made of
        private PlacingType BasicType(BlockDef def, string pick, string kind)
        {
            var dom = DomainOf(def);
            if (dom == Hard)
            {
                // A Hard block with no variant table of its own IS its
                // own one article. Only an UNPICKED block WITH a table
                // has no type yet.
                if (string.IsNullOrEmpty(pick) && VariantsOf(def).Count > 0) return null;
                return new PlacingType
                {
                    ItemId = def.Id, Name = def.Name,
                    Size = string.IsNullOrEmpty(pick) ? "" : VariantWords(pick),
                    Pick = pick ?? "", Domain = Hard, Road = Hard,
                };
            }

            if (dom == Light)
            {
                var lv = PickedCode(def);
                if (IsLinearLight(def))
                {
                    // A linear light with codes and none picked has no type yet; one without codes
                    // is placed bare.
                    if (lv == null && LightCodesOf(def).Count > 0) return null;
                    return new PlacingType
                    {
                        ItemId = def.Id, Name = def.Name,
                        Size = lv == null ? "" : (lv.Code ?? "").Trim(),
                        Pick = lv == null ? "" : lv.Id, Domain = Light, Road = "strip",
                    };
                }
                // a mounted light states its fixture: its Size AND its
                // code (ArticleCode), as one fact
                if (lv == null && !Core.Domain.LightReady(false, LightCodesOf(def).Count,
                    CodesOffOf(def))) return null;
                return new PlacingType
                {
                    ItemId = def.Id, Name = def.Name,
                    Size = lv == null ? "" : (lv.Code ?? "").Trim(),
                    Domain = Light,
                    Piece = new PieceFacts { Kind = Light,
                        VariantId = lv == null ? null : lv.Id,
                        ArticleCode = lv == null ? null : lv.Code },
                };
            }

            if (dom == Furn)
            {
                // an item with sizes needs one picked
                var fz = PickedSize(def);
                // An item that has sizes must have one picked; an item with none is placed without
                // a size.
                if (fz == null && HasSizes(def)) return null;
                return new PlacingType
                {
                    ItemId = def.Id, Name = def.Name,
                    Size = fz == null ? "" : FurnitureSizes.Title(fz),
                    Domain = Furn,
                    // said aloud: the full word, the figure only in brackets
                    SizeSaid = fz == null ? null : FurnitureSizes.Said(fz),
                    OrderCode = fz == null ? null : (fz.Code ?? "").Trim(),
                    Piece = new PieceFacts { Kind = Furn, SizeId = fz == null ? null : fz.Id },
                };
            }

            var t = new PlacingType { ItemId = def.Id, Name = def.Name, Size = pick ?? "", Domain = Soft };
            // Only the kind "area" turns a Soft item into a hatch. Every other kind stays a point
            // item with the pick as its Size.
            if (kind == "area") { t.IsHatch = true; t.DrawAs = "area"; }
            return t;
        }

        // the button to pick a symbol for an item that has none, or
        // that draws as the generic plant
        private UIElement SymbolDoor()
        {
            try
            {
                var def = Picked();
                var t = def == null ? null : WayType(def);
                if (t == null || (!t.NeedsSymbol && !t.Generic)) return null;
                // tells the two apart: no symbol at all, or the generic
                // plant standing in for one the user has not chosen
                var b = Hn.BtnSmall(this, "Pick Its Symbol…", () =>
                {
                    EnsurePane(); _pane.AskSymbol();
                });
                b.Margin = new Thickness(0, 6, 0, 0);
                b.HorizontalAlignment = HorizontalAlignment.Stretch;
                b.ToolTip = t.NeedsSymbol
                    ? def.Name + " has no symbol yet. Pick one, and the ghost appears."
                    : def.Name + " draws as the generic plant (a circle at its spread). "
                      + "Pick its own symbol.";
                return b;
            }
            catch (Exception ex) { Fault.Note("ProjectItemsWindow — the symbol door", ex); }
            return null;
        }

        // the mid-run pick becomes the run's type: the pane must not
        // replan the same type the run is already placing
        private void CarryRunOn()
        {
            try
            {
                // Several picks at once cannot become one run type, so a multi-pick leaves the run
                // as it is.
                if (!RunWaiting || _picks.Many) return;
                var def = Picked();
                if (def == null) return;
                var t = WayType(def);
                if (t == null)
                {
                    _said = null;
                    // The why falls back to a general line when NotReadyWhy has nothing to say.
                    Say(NotReadyWhy(def) ?? "Pick what to draw with it first.", true);
                    return;
                }
                // Handing the pane the same type again would replan a run that is already placing
                // it.
                if (_pane.Type != null && t.SameAs(_pane.Type)) return;
                _pane.PickType(t);
                BackToBar();
            }
            catch (Exception ex) { Fault.Note("ProjectItemsWindow — the run did not carry on", ex); }
        }

        // Add to the Mix / Add to the Clump: the plants are laid out
        // and picked; Add puts the chosen plants in, Cancel leaves the
        // placed clump as it is
        internal bool PickingForMix => _mixFor != null;

        internal void PickForMix(string forWhat)
        {
            try
            {
                if (_pane == null || !RunWaiting) return;
                // Setting _mixFor is what puts the window into mix picking, so it is cleared again
                // in the catch. A failed open must not leave row clicks caught by a pick that
                // never showed.
                _mixFor = forWhat ?? "The Mix";
                // Marked hand-opened so BackToBar can shrink it back to the bar when the pick
                // ends.
                _opened = true;             // a window on hand: hand-tended
                Grow();                     // the soft tab, then the palette
                var soft = Roots().FirstOrDefault(r =>
                    Core.Domain.FromRoot(r.Name) == Soft);
                // Plants live on the Soft tab. The switch happens only when the window is not
                // already there.
                if (soft != null && soft.Id != _tab) SwitchTab(soft.Id);
                _picks.Clear();
                _pickId = null;
                // A positive letter means the ask is for one letter's plant in the rhythm, not a
                // mix or a clump. That changes the title, the prompt and what a click does.
                var mix = WayPane.LetterOfAsk(_mixFor);
                Title = mix > 0
                    ? "Project Items · " + PathPanels.Letter(mix) + " for the Rhythm"
                    : "Project Items · Add to " + _mixFor;
                _said = null;
                Say(mix > 0
                    ? "Click the plant " + PathPanels.Letter(mix) + " lays along the run."
                    : "Click the plants to add to " + _mixFor.Replace("The ", "the ")
                      + "; click again to leave one out.");
                Repaint();
                Activate();
            }
            catch (Exception ex)
            {
                Fault.Note("ProjectItemsWindow — Add a Plant did not open", ex);
                _mixFor = null;
            }
        }

        private bool MixRowClicked(BlockDef def, List<string> order)
        {
            if (_mixFor == null) return false;
            // Clicks on anything but a Soft plant are still taken as handled, so a non-plant row
            // does not fall through to the normal pick while the mix is open.
            if (ItemKind(def) != "plant" || DomainOf(def) != Soft)
            {
                _said = null;
                Say(def.Name + " is not a plant: only plants join "
                    + _mixFor.Replace("The ", "the ") + ".", true);
                return true;
            }
            // one letter's own ask: the mix is ONE plant — the clicked one
            var mix = WayPane.LetterOfAsk(_mixFor);
            if (mix > 0)
            {
                // A letter takes exactly one plant, so each click replaces the pick instead of
                // toggling it.
                _picks.Clear();
                _picks.Set(def.Id);
                _pickId = def.Id;
                _said = null;
                Say(def.Name + " picked · Use it for "
                    + PathPanels.Letter(mix) + ".");
                Repaint();
                return true;
            }
            _picks.Click(def.Id, true, false, order);
            // One pick keeps the row highlighted as the current item; several leave no single
            // current item.
            _pickId = _picks.Many ? null : _picks.Single;
            _said = null;
            var n = MixPicked().Count;
            Say(n == 0
                ? "Click the plants to add."
                : n + " picked · " + (_mixFor == "The Mix"
                    ? "they join at even shares"
                    : "each joins the clump"));
            Repaint();
            return true;
        }

        private List<BlockDef> MixPicked()
        {
            return _picks.Ids.Select(ById).Where(d => d != null).ToList();
        }

        private void BuildMixActs()
        {
            var n = MixPicked().Count;
            var cancel = Hn.Btn(this, "Cancel", () => EndMixPick(false));
            cancel.MinWidth = 80;
            cancel.Margin = new Thickness(0, 0, 6, 0);
            ActHost.Children.Add(cancel);
            var mix = WayPane.LetterOfAsk(_mixFor);
            // The button names the letter's plant only when one is picked; otherwise it reads
            // "It".
            var onType = mix > 0 && n > 0 ? WayType(MixPicked()[0]) : null;
            var add = Hn.Primary(this,
                mix > 0
                    ? "Use " + (onType != null ? WayPane.ShortName(onType) : "It")
                      + " for " + PathPanels.Letter(mix)
                    : n == 0 ? "Add to " + _mixFor.Replace("The ", "the ")
                    : "Add " + n + " to " + _mixFor.Replace("The ", "the "),
                () => EndMixPick(true));
            add.MinWidth = 140;
            // Add stays disabled until at least one plant is picked.
            add.IsEnabled = n > 0;
            ActHost.Children.Add(add);
        }

        private void EndMixPick(bool add)
        {
            // The ask and the chosen plants are read before _mixFor is cleared. MixPicked and the
            // prompt still need them, and clearing early lets any repaint inside the loop draw the
            // normal window.
            var forWhat = _mixFor;
            var chosen = add ? MixPicked() : new List<BlockDef>();
            _mixFor = null;
            try
            {
                var mix = WayPane.LetterOfAsk(forWhat);
                foreach (var d in chosen)
                {
                    var t = WayType(d);
                    if (t != null && _pane != null)
                    {
                        // A letter takes only the first chosen plant; the rest are ignored.
                        if (mix > 0) { _pane.TakeLetter(mix, t); break; }
                        if (forWhat == "The Clump") _pane.AddToClump(t);
                        else _pane.AddToMix(t);
                    }
                }
            }
            catch (Exception ex) { Fault.Note("ProjectItemsWindow — the plants did not join the mix", ex); }
            // the pick is the way's type again
            _picks.Clear();
            // After the mix the pick falls back to the run's own type, or to nothing when the pane
            // has none.
            _pickId = _pane != null && _pane.Type != null ? _pane.Type.ItemId : null;
            if (_pickId != null) _picks.Set(_pickId);
            _said = null;
            if (chosen.Count > 0) Say(chosen.Count + " joined " + forWhat.Replace("The ", "the ") + ".");
            BackToBar();
            if (!_shrunk)
            {
                Title = PlacingTab.BarTitle(_pane?.WayId);
                Repaint();
            }
            WayPane.DrawingFocus();                // The window steps out of the
        }                                          // gap: the plant is chosen

        private void BackToBar()              // a hand-opened mid-run
        {                                     // window returns to the bar
            // Only a window opened by hand during a run waiting on this tab goes back to the bar.
            // A window that was open before the run is left as it is.
            if (!_opened || !RunWaiting || !RunOnTab) return;
            _opened = false;
            Shrink();
            // the title reads the WAY's bar line
            var t = PlacingTab.BarTitle(_pane.WayId);
            if (Title != t) Title = t;
            BuildActs();
        }

        // While a run waits, closing the window steps aside instead:
        // hidden for the rest of this run. Deferred so the current
        // routing finishes first.
        internal bool StepAsideInsteadOfClosing()
        {
            // Returning false lets the close go ahead. Returning true cancels it, and the hiding
            // runs later on the dispatcher.
            if (!ShouldStepAside(RunWaiting, RunOnTab, _shrunk)) return false;
            _opened = false;
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, (Action)(() =>
            {
                try
                {
                    // The run may have ended before this queued work runs. Shrinking then would
                    // hide a window that should stay open.
                    if (!RunWaiting) return;     // it ended while it waited its turn
                    Shrink();
                    if (_pane != null)
                    {
                        var t = PlacingTab.BarTitle(_pane.WayId);
                        if (Title != t) Title = t;
                    }
                    BuildActs();
                    WayPane.DrawingFocus();
                }
                catch (Exception ex) { Fault.Note("ProjectItemsWindow — it did not step aside for the run", ex); }
            }));
            return true;
        }

        internal static bool ShouldStepAside(bool runWaiting, bool runOnTab, bool hidden)
        {
            // a hidden window is already out of the run's way
            return runWaiting && runOnTab && !hidden;
        }

        // the run is already waiting and the way is named: what the
        // drawing wants next is made with IT, everything else stops the
        // run for its own command. True when this click is handled.
        private bool WayMidRun(BlockDef def, string key, bool own, string name)
        {
            if (!RunWaiting) return false;
            if (string.Equals(key, "lay", StringComparison.OrdinalIgnoreCase))
            {
                var lay = WayType(def);
                if (lay != null && PlacingRoads.IsPaving(lay))
                {
                    _said = null;
                    _pane.LayPaving(lay);
                    BackToBar();
                    return true;
                }
            }
            if (own || PlacingWays.Of(key) == null)
            {
                _said = null;
                Say("Esc ends the run first: " + name + " is its own command.", true);
                return true;
            }
            var t = WayType(def);
            _pane.PickWay(key, t != null && (_pane.Type == null || !t.SameAs(_pane.Type)) ? t : null);
            BackToBar();
            return true;
        }

        // From this tab's own buttons, mid-run: the run's own end fires
        private void EndRunHere()
        {
            try { EndRunRequested?.Invoke(); }
            catch (Exception ex) { Fault.Note("ProjectItemsWindow — Esc did not end the run", ex); }
        }

        // one look at the pane whatever raised it, told what changed
        private void FollowPane()
        {
            try
            {
            var run = _pane.Running;
            var handed = _pane.HandedOff;
            var visible = RunOnTab;
            // Work is done only on a change in running, handed-off or on-tab. Any other raise only
            // checks whether the way or its type changed.
            if (run != _runSeen || handed != _handedSeen || visible != _tabSeen)
            {
                // Read before the fields update: it tells whether a run or hand-off was already
                // under way, so its end repaints the shrunk window.
                var wasOpen = _runSeen || _handedSeen;
                _runSeen = run;
                _handedSeen = handed;
                _tabSeen = visible;
                if (run)
                {
                    StopHandedWatch();
                    if (visible && !_opened) Shrink();  // opened by hand?
                    ApplySize();                        // the pane owns the way
                    if (!_shrunk && !wasOpen) Repaint();// a path's own ask
                    // The way-and-type key is noted when the run starts, so the mid-run check
                    // below repaints only when it changes.
                    _wholeKey = _pane.WayId + "|" + (_pane.Type != null ? _pane.Type.Key : "");
                    StartTag();
                }
                else if (handed)
                {
                    // the run is handed to a command: a watch ends the
                    // run when the command does
                    StopTag();
                    ApplySize();
                    WatchHandedRun();
                }
                else
                {
                    StopTag();
                    StopHandedWatch();
                    _opened = false;            // the next run starts from the type
                    Grow();                     // the window, its counts, the bar
                    ApplySize();
                    if (!string.IsNullOrEmpty(_pane.FootText))
                    {
                        _said = null;
                        Say(_pane.FootText, _pane.FootAmber);
                    }
                    // Deferred: a rebuild's snapshots must not share a
                    // transaction with the run's own
                    if (RebuildAfterRun)
                        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background,
                            (Action)(() =>
                            {
                                try
                                {
                                    // While the redo guard holds, the rebuild is skipped and the
                                    // live count is settled instead.
                                    if (Core.RedoGuard.Holds())
                                    { LiveCount.SettleAfterTheGuard(); return; }
                                    // a run started again since: its own end rebuilds
                                    if (!RunWaiting && IsLoaded) Build();
                                }
                                catch (Exception ex) { Fault.Note("ProjectItemsWindow — the window was not built after the run", ex); }
                            }));
                    // a window shrunk for the run comes back with a fresh
                    // read of the drawing's counts
                    else if (wasOpen) Repaint();
                }
                return;
            }
            // the way's own panel shows through mid-run too: repaint
            // when the way or its type changes
                if (WholeOnTab)
                {
                    var key = _pane.WayId + "|" + (_pane.Type != null ? _pane.Type.Key : "");
                    if (key != _wholeKey) { _wholeKey = key; Repaint(); }
                }
            }
            catch (Exception ex) { Fault.Note("ProjectItemsWindow — the window did not follow the run", ex); }
        }

        internal void Shrink()
        {
            // Shrink is idempotent. The seat is saved only while the window is shown, so a second
            // call cannot overwrite it with a hidden window's place.
            if (_shrunk) return;        // already hidden
            if (IsVisible) SaveSeat();
            _shrunk = true;
            ShowActivated = false;
            if (IsVisible) Hide();
            PlacingRun.Mark("Project Items hidden while drawing");
        }
        internal void Grow()
        {
            // Grow is idempotent too; it never shows a window that was not shrunk.
            if (!_shrunk) return;
            var sw = Stopwatch.StartNew();
            _shrunk = false;
            ApplySize();
            // Show is tried only once the window has loaded; before that the flag alone is
            // cleared.
            try { if (IsLoaded && !IsVisible) Show(); }
            catch (Exception ex) { Fault.Note("ProjectItemsWindow — it did not come back", ex); }
            try
            {
                // Queued at Loaded priority so the timing covers layout and drawing, not just the
                // Show call.
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, (Action)(() =>
                    HatchTagLog.Line("perf › project items back and drawn: " + sw.ElapsedMilliseconds + " ms")));
            }
            catch { }
        }

        private void ApplySize()
        {
            // the drawing box hides while the run is on this tab
            DwgBox.Visibility = RunOnTab ? Visibility.Collapsed : Visibility.Visible;
            Title = "Project Items";
            SyncPutBack();
            BuildActs();
        }

        private Rect ScreenOf(Rect r)
        {
            // A set ScreenSeam replaces the whole screen lookup.
            if (ScreenSeam != null) return ScreenSeam(r);
            try
            {
                var source = PresentationSource.FromVisual(this);
                if (source?.CompositionTarget != null)
                {
                    var toDevice = source.CompositionTarget.TransformToDevice;
                    var fromDevice = source.CompositionTarget.TransformFromDevice;
                    var tl = toDevice.Transform(r.TopLeft);
                    var br = toDevice.Transform(r.BottomRight);
                    // Widths and heights are clamped to at least 1 device pixel, so a collapsed
                    // rect still picks a screen. Its working area is mapped back to
                    // device-independent units.
                    var area = System.Windows.Forms.Screen.FromRectangle(new System.Drawing.Rectangle(
                        (int)tl.X, (int)tl.Y, Math.Max(1, (int)(br.X - tl.X)), Math.Max(1, (int)(br.Y - tl.Y))))
                        .WorkingArea;
                    return new Rect(
                        fromDevice.Transform(new Point(area.Left, area.Top)),
                        fromDevice.Transform(new Point(area.Right, area.Bottom)));
                }
            }
            catch (Exception ex) { Fault.Note("ProjectItemsWindow — the screen was not read", ex); }
            // With no presentation source, or on a failure, the primary work area is used.
            return SystemParameters.WorkArea;
        }

        // a way opened from the ribbon keeps the window shrunk
        internal void OpenShrunk(string wayId = null, PlacingType t = null)
        {
            if (PlacingTab.OnRibbon(t, wayId)) Shrink();
        }

        // the pointer tag follows the run: it says the pane's cursor
        // text while the run waits, and stays quiet over this window
        private void StartTag()
        {
            try
            {
                if (_tag == null)
                    _tag = new CursorTag(Resources, () => RunWaiting ? _pane.CursorText() : null, OverMe);
                _tag.Start();
            }
            catch (Exception ex) { Fault.Note("ProjectItemsWindow — the tag at the cursor", ex); }
        }

        private void StopTag()
        {
            try { _tag?.Stop(); } catch { }
        }

        private bool OverMe(Point p)
        {
            try
            {
                // A hidden window never counts as under the pointer.
                return IsVisible && new Rect(Left, Top, ActualWidth, ActualHeight).Contains(p);
            }
            catch { return false; }
        }

        // A run handed off to a command: a watch on the prompt ends the
        // run the moment the command is back. CMDACTIVE, the editor and
        // a modal dialog all count as busy; only the real return to the
        // prompt ends it
        private void WatchHandedRun()
        {
            // The timer is made once and reused. Each hand-off resets its start time and its busy
            // flag.
            _handedAt = DateTime.Now;
            _handedSawBusy = false;
            if (_handedTimer == null)
            {
                _handedTimer = new System.Windows.Threading.DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(250),
                };
                _handedTimer.Tick += (s, e) => HandedTick();
            }
            _handedTimer.Start();
        }

        private void StopHandedWatch()
        {
            _handedTimer?.Stop();
        }

        private void HandedTick()
        {
            bool busy;
            try
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core
                    .Application.DocumentManager.MdiActiveDocument;
                var cmdActive = Autodesk.AutoCAD.ApplicationServices.Core
                    .Application.GetSystemVariable("CMDACTIVE");
                // CMDACTIVE may come back boxed as a short or an int. Anything else reads as 0,
                // and then only the editor or a modal loop can make it busy.
                var active = cmdActive is short s ? s : cmdActive is int i ? i : 0;
                busy = active != 0 || (doc != null && !doc.Editor.IsQuiescent)
                       || System.Windows.Interop.ComponentDispatcher.IsThreadModal;
            }
            catch { busy = false; }
            // Any busy reading is remembered, so the first quiet tick after it ends the run at
            // once, however little time has passed.
            if (busy) { _handedSawBusy = true; return; }
            // Until the command has been seen busy at least once, a quiet prompt inside 900 ms
            // after the hand-off is taken as not started yet, not as finished. With ticks every
            // 250 ms, about four ticks pass before a run that never went busy is ended.
            if (!_handedSawBusy && (DateTime.Now - _handedAt).TotalMilliseconds < 900)
                return;                 // not started yet: let it start
            // The watch stops before the run is ended, so a tick that comes during the end cannot
            // end it a second time.
            StopHandedWatch();
            try
            {
                // The run is ended only if it is still handed off; a run that went live again or
                // ended since is left alone.
                if (_pane != null && _pane.HandedOff)
                    PlacingRun.RoadEnded(_pane);
            }
            catch (Exception ex) { Fault.Note("ProjectItemsWindow — the handed run did not end", ex); }
        }

        // one stop, so no tag is left behind over a drawing the window
        // gave up
        private void StopWay()
        {
            StopHandedWatch();
            // The tag is closed and dropped, so the next run builds a new one.
            try { _tag?.Stop(); _tag?.Close(); } catch { }
            _tag = null;
        }

        // what changed in the drawing since: refreshes this window's
        // counts from the given rows
        internal void RefreshCounts(List<CountRow> rows = null)
        {
            try
            {
                CountRefreshes++;
                // The placed cache is dropped before any row is read, so each PlacedOf reads the
                // new rows.
                _placedCache = null;
                _rowsCache = rows;
                foreach (var kv in _qtyOf)
                {
                    var d = ById(kv.Key);
                    if (d == null || kv.Value == null) continue;
                    PlacedOf(d, null, out var n, out var u);
                    // a row whose count is the one on the screen is let be
                    var onScreen = n <= 0 ? null
                        : Num(n) + (string.IsNullOrEmpty(u) ? "" : " " + u);
                    // The tooltip holds the count text last shown. A row whose text matches is
                    // skipped, which saves rebuilding cells that have not changed.
                    if (string.Equals(kv.Value.ToolTip as string, onScreen,
                                      StringComparison.Ordinal)) continue;
                    FillQty(kv.Value, n, u);
                }
                // the head's own placed line repaints with the rows
                if (_headPlaced != null && _headPlacedOf != null)
                {
                    var hd = ById(_headPlacedOf);
                    if (hd != null)
                    {
                        PlacedOf(hd, null, out var hn, out var hu, out var hb);
                        SayPlaced(_headPlaced, hn, hu, hb, PlacedCell(hd, null).Band);
                    }
                }
                if (CountChip != null && _blocksNow != null)
                {
                    CountChip.Text = _blocksNow.Count + (_blocksNow.Count == 1 ? " item" : " items");
                }
                DropStaleCountLine();
            }
            catch (Exception ex) { Fault.Note("ProjectItemsWindow — the counts were not refreshed", ex); }
        }

        // The item the run is making comes up selected, with its picks.
        // Repaint only when this window's own pick actually moves
        internal void PickForRun(BlockDef def, PlacingType t, string wayId)
        {
            try
            {
                if (def == null) return;
                bool changed = false;
                var tabId = TabOf(def);
                if (!string.IsNullOrEmpty(tabId) && tabId != _tab)
                {
                    KeepTabPlace();
                    _tab = tabId;
                    changed = true;
                }

                // A multi-pick is collapsed to this one item even when it already holds the same
                // id.
                if (_pickId != def.Id || _picks.Many) { PickItem(def.Id); changed = true; }

                var pdom = DomainOf(def);
                if (t != null)
                {
                    if (pdom == Hard && !string.IsNullOrEmpty(t.Pick) && t.Pick != _pickVk)
                    { _pickVk = t.Pick; changed = true; }
                    else if (pdom == Light)
                    {
                        // A mounted light carries its variant in Piece; a linear light carries it
                        // in Pick.
                        var lv = t.Piece != null ? t.Piece.VariantId : t.Pick;
                        if (!string.IsNullOrEmpty(lv) && lv != _pickLightId)
                        { _pickLightId = lv; changed = true; }
                    }
                    else if (pdom == Furn && t.Piece != null && !string.IsNullOrEmpty(t.Piece.SizeId))
                    { _fzPick.TryGetValue(def.Id, out var fold);
                      if (fold != t.Piece.SizeId) { _fzPick[def.Id] = t.Piece.SizeId; changed = true; } }
                    else if (pdom == Soft && !string.IsNullOrEmpty(t.Size))
                    {
                        _sizePick.TryGetValue(def.Id, out var last);
                        // Soft sizes are compared without case, so a change of case alone does not
                        // count as a new pick.
                        if (!string.Equals(last, t.Size, StringComparison.OrdinalIgnoreCase))
                        { _sizePick[def.Id] = t.Size; changed = true; }
                    }
                }

                // the way the item was last run with
                _verb.TryGetValue(def.Id, out var lastVerb);
                if (!string.IsNullOrEmpty(wayId) && lastVerb != wayId)
                { _verb[def.Id] = wayId; changed = true; }

                // Nothing is repainted unless the tab, pick, variant, size or way actually moved.
                if (!changed) return;

                _scrollToPick = true;   // Project Items: run's pick on screen
                _said = null;
                Repaint();
            }
            catch (Exception ex)
            {
                Fault.Note("ProjectItemsWindow — the run's item was not picked", ex);
            }
        }

        private void Wire_Click(object sender, RoutedEventArgs e)
        {
            if (WireRequested == null) return;
            CheckDrawing();
            // A drawing that fails the check refuses Wire with its own reason. The wire request is
            // never raised then.
            if (!_dwgOk) { _said = null; Say(_dwgWhy, true); TellRefused(); return; }
            _said = null;
            Say("Wire Placed Fittings — pick the fittings to chain in the drawing.");
            try { WireRequested(); }
            catch (Exception ex)
            {
                Fault.Note("ProjectItemsWindow — Wire did not start", ex);
                // The failure is shown in amber with the exception's message.
                Say("Could not start Wire: " + ex.Message, true);
            }
        }
    }
}
