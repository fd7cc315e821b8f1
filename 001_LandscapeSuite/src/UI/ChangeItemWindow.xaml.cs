/*
 * A dialog that lets the user choose the project item that placed pieces are changed, named or
 * assigned to, and, where the item splits, the variant, code or size they become. It also settles
 * whether the pieces keep the symbol or hatch they wear. With an AssignAsk the window runs in
 * assign mode, and the head, the Which choices, the looks, the symbol panel and the foot each
 * branch to their assign versions. The constructor stores the inputs, Load reads the project's
 * items for the current domain, and Build paints the list on the left; BuildLooks then paints the
 * looks on the right and PaintFoot sets the Go button and the foot line. Pick, PickLook and the
 * tile actions change the shared pick fields and build again, and per-item reads are cached by
 * item id in dictionaries. Go or GoAssign writes Chosen, ChosenVk, ChosenLight, KeepSymbol,
 * SizeToSpread and ChosenSymbol for the caller and ends the dialog with true.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using LandscapeSuite.Core;
using LandscapeSuite.Data;

namespace LandscapeSuite.UI
{
    // The Edit > Codes & Names change, one window for all five kinds: pick a name on the left,
    // then a shape on the right — nothing follows unless asked.
    public partial class ChangeItemWindow : Window
    {
        /// <summary>
        /// The hint under the Which choices, made again on every PaintWhichGroup; PaintWhichHint
        /// writes to it and does nothing while it is still null.
        /// </summary>
        TextBlock _whichHint;
        // The change's Which row, docked under the head.
        Border _scopeTop;
        // Every Nth piece.
        TextBox _nthBox;
        // A Made item's card line, under its looks: what its Draw As serves.
        TextBlock _cardLine;
        /// <summary>
        /// The item the current card line speaks of, set by AddCardLine, so PaintCardLine can work
        /// out the text again without asking for the pick; BuildLooks drops the line itself before
        /// painting.
        /// </summary>
        BlockDef _cardLineFor;

        /// <summary>
        /// The item whose pieces are being changed; null means the window names unnamed objects
        /// instead. In kinds that do not split, its own row is dimmed and cannot be picked.
        /// </summary>
        readonly BlockDef _from;
        /// <summary>
        /// The variant key the changed pieces carry, never null; IsFromLook matches each look
        /// against it, either by its Key or by the key worked out from a LightVariant's code and
        /// label.
        /// </summary>
        readonly string _vkFrom;
        readonly List<Category> _cats;
        string _domain;
        string _domainName;
        /// <summary>
        /// A non-null ask puts the window in assign mode. Its Pick holds the scope: 1 all of this
        /// name, 2 the picked pieces, 3 every Nth of a run, 4 every piece of a size.
        /// </summary>
        readonly AssignAsk _ask;
        readonly string _fromLabel;
        /// <summary>
        /// Read in Load and passed unchanged to LooksRead and the code lookups, so codes and placed
        /// counts come from the same read as the item list.
        /// </summary>
        object _codeCtx;
        /// <summary>
        /// Placed counts by key, read again in Load and again when an item arrives from the
        /// library, so the new item's counts show.
        /// </summary>
        Dictionary<string, KeyValuePair<double, string>> _placed;
        /// <summary>
        /// The picked item's id; Picked finds it in the current list, so it yields null once the
        /// list no longer holds that id.
        /// </summary>
        string _pickId;
        /// <summary>
        /// The picked look's variant key, reset to empty (not null) whenever another item or domain
        /// is picked, and passed out as ChosenVk.
        /// </summary>
        string _pickVk;
        LightVariant _pickLight;
        PlantCardPickerWindow.Look _pickLook;
        PlantHatchPick.Choice _hatchLook;
        /// <summary>
        /// How many pieces the act touches. In assign mode it is synced from the ask's Count after
        /// every scope change; otherwise the caller sets it through PlacedCount.
        /// </summary>
        int _placedCount;
        public Action<BlockDef> NewVariantRequested;
        public Action OpenHealthRequested;
        Func<BlockDef, BlockDef> _fromLibrary;
        /// <summary>
        /// Set once the user chooses keep or swap by hand or picks a symbol tile; after that, Pick
        /// and AssignPicked no longer reset KeepSymbol to its default.
        /// </summary>
        bool _symbolByHand;
        string _drawnAs;
        string _keepRefusal;
        /// <summary>
        /// Shared by every window. It stays null when resolving fails, so the next call tries
        /// again, and Unit falls back to "mm" meanwhile.
        /// </summary>
        static string _unit;
        /// <summary>
        /// The one pump that builds the looks again while pictures are still queued; WaitForTiles
        /// starts it and StopTiles disposes it.
        /// </summary>
        LazyFill.Pump _tilePump;
        /// <summary>
        /// Set when the picture queue is found empty, so WaitForTiles starts no second pump for the
        /// rest of the window's life.
        /// </summary>
        bool _tilesSettled;
        /// <summary>
        /// Debounces typing in the find box: each keystroke restarts it, and Build runs once after
        /// 150 ms of quiet.
        /// </summary>
        DispatcherTimer _findTimer;

        public AssignAsk Ask { get { return _ask; } }
        public string ChosenDomain { get { return _domain; } }

        // An assign opens on a scope that has pieces in it.
        void StartAssign()
        {
            // The order of these corrections matters: the first three move a scope that has no
            // pieces to 2, and the last moves an empty selection to 1 when a name has pieces.
            // Example: Pick 3, no run, Selection 0, AllOfName 5 becomes 2, then 1.
            if (_ask.Pick == 1 && _ask.AllOfName < 1) _ask.Pick = 2;
            if (_ask.Pick == 3 && !_ask.InRun) _ask.Pick = 2;
            if (_ask.Pick == 4 && !_ask.HasSize) _ask.Pick = 2;
            if (_ask.Pick == 2 && _ask.Selection < 1 && _ask.AllOfName > 0) _ask.Pick = 1;
            // The DrawnAs setter builds the list again when the value is new and the list host
            // exists; the constructor's Load and Build follow this call and fill the list with the
            // project's items.
            DrawnAs = _ask.DrawnAs;
            _placedCount = _ask.Count;
            FindHint.Text = ChangeItemKinds.FindHint(_domain);
            PaintAssignHead();
        }

        void PaintAssignHead()
        {
            // Guards the case where the named parts are not built yet or no ask was given, because
            // PaintHead reaches here too.
            if (FromName == null || _ask == null) return;
            int n = _ask.Count;
            Verb.Text = _ask.SaysChange ? "Change " : "Assign ";
            FromName.Text = _ask.What ?? "";
            FromCode.Text = _ask.IsReplace && !string.IsNullOrEmpty(_ask.WhatCode) ? " " + _ask.WhatCode : "";
            // Example: Pick 1 with 12 pieces, an assign that is not an orphan, reads " · all 12 ·
            // not the suite's · "; Pick 2 with 3 pieces in a change reads " · 3 picked · ".
            FromCount.Text = " · "
                + (_ask.Pick == 1 ? "all " + n : _ask.Pick == 4 ? "every " + _ask.SizeWords + " · " + n : n + " picked")
                + (_ask.IsReplace ? "" : _ask.Orphan ? " · not on this project" : " · not the suite's") + " · ";
            Question.Text = _ask.IsReplace ? "to which " + ChangeItemKinds.Noun(_domain) + " on this project?"
                : _ask.IsLine ? "as which kerb, edging, channel, fence or wall on this project?"
                : "to which item on this project?";
            // Example: a change of 3 pieces of Kerb gives "Change 3 Kerb To…".
            Title = ActTitle(_ask.SaysChange, n, _ask.What);
        }

        void PaintAssignChrome()
        {
            PaintDomainSeg();
            PaintWhichGroup();
        }

        List<Category> Roots()
        {
            // Null categories are skipped; categories without a parent are the roots, in their
            // Sort order. Both the library choice and AssignLibraryArm look up the current
            // domain's root in this list.
            return _cats.Where(c => c != null && string.IsNullOrEmpty(c.ParentId)).OrderBy(c => c.Sort).ToList();
        }

        // The library choice for a block or hatch that belongs to none yet.
        void PaintDomainSeg()
        {
            if (DomainHost == null) return;
            // Shown only when the ask lets the library be chosen and there are at least two roots
            // to choose between.
            if (!_ask.DomainOpen) { DomainHost.Visibility = Visibility.Collapsed; return; }
            var roots = Roots();
            if (roots.Count < 2) { DomainHost.Visibility = Visibility.Collapsed; return; }
            // Lights the root of the current domain; when no root maps to it, FindIndex gives -1
            // and Math.Max turns that into the first chip.
            int at = Math.Max(0, roots.FindIndex(r => Domain.FromRoot(r.Name) == _domain));
            var seg = Hn.Seg(this, roots.Select(r => r.Name ?? "").ToArray(), at, i =>
            {
                var root = roots[i];
                // Deferred because SwitchDomain ends in Build, which paints this very segment
                // again while its click is still running.
                Dispatcher.BeginInvoke(new Action(() => SwitchDomain(Domain.FromRoot(root.Name), root.Name)));
            });
            seg.Margin = new Thickness(0);
            seg.ToolTip = "Your own " + (_ask.IsHatch ? "hatch" : "block") + " belongs to no library yet: pick the library its item is in.";
            DomainHost.Child = seg;
            DomainHost.Visibility = Visibility.Visible;
        }

        void SwitchDomain(string code, string name)
        {
            // Choosing the current domain again does nothing. Otherwise every pick field is
            // cleared, because an id from the old domain's list would not be found in the new one,
            // and the items are loaded again.
            if (string.Equals(code, _domain, StringComparison.Ordinal)) return;
            _domain = code;
            _domainName = name;
            _pickId = null;
            _pickLook = null;
            _pickVk = "";
            _pickLight = null;
            ChosenSymbol = null;
            _symbolByHand = false;
            FindHint.Text = ChangeItemKinds.FindHint(_domain);
            Load();
            Build();
            PaintAssignHead();
        }

        // The shared Which Pieces group: chip + hint, with a Select More chip where there is one.
        void PaintWhichGroup()
        {
            if (WhichHost == null) return;
            var a = _ask;
            // A change puts its group on one line in the top scope row with tighter margins; an
            // assign stacks the title over the choices inside WhichHost.
            bool change = a.IsReplace;
            var group = new StackPanel { Margin = change ? new Thickness(8, 4, 8, 4) : new Thickness(8, 6, 8, 6) };
            var head = new DockPanel { LastChildFill = true };
            if (a.SelectMore != null)
            {
                var more = Hn.BtnSmall(this, "＋ Select More ▸", new Action(SelectMoreNow));
                more.ToolTip = "The window steps aside: pick more in the drawing, Enter, and it comes back counted.";
                if (change) more.Margin = new Thickness(8, 0, 0, 0);
                DockPanel.SetDock(more, Dock.Right);
                head.Children.Add(more);
            }
            var title = new TextBlock
            {
                Text = change ? "Change" : "Which", FontSize = 11.5, FontWeight = FontWeights.SemiBold,
                Foreground = Hn.Br(this, "HnInk"), VerticalAlignment = VerticalAlignment.Center,
            };
            // Every Nth and every size are appended after the base labels, and their chip
            // positions are kept in nthAt and sizeAt, which stay -1 when absent. Example: two base
            // labels plus a run and a size give nthAt 2 and sizeAt 3.
            var labels = change ? AssignRules.ChangeScopeLabels(a.What, a.AllOfName, a.Selection)
                : AssignRules.ScopeLabels(a.AllOfName, a.Selection);
            int nthAt = -1, sizeAt = -1;
            if (a.InRun)
            {
                nthAt = labels.Length;
                labels = labels.Concat(new[] { AssignRules.EveryNthLabel(a.EveryN, a.NthCount) }).ToArray();
            }
            if (a.HasSize)
            {
                sizeAt = labels.Length;
                labels = labels.Concat(new[] { AssignRules.EverySizeLabel(a.SizeWords, a.SizeIds.Count) }).ToArray();
            }
            // Maps the ask's Pick to the chip to light: 4 to the size chip, 3 to the Nth chip, a
            // change through ChangeScopeIndex, and a plain assign uses Pick itself as the index.
            int lit = a.Pick == 4 ? sizeAt : a.Pick == 3 ? nthAt : change ? AssignRules.ChangeScopeIndex(a.Pick) : a.Pick;
            var seg = Hn.Seg(this, labels, lit, at =>
            {
                // The reverse of the lit mapping: the chip index is turned back into the ask's
                // Pick code.
                int pick = at == sizeAt ? 4 : at == nthAt ? 3 : change ? AssignRules.ChangeScopeAt(at) : at;
                // A refused choice leaves Pick as it was. The group is painted again on the
                // dispatcher so the old chip is lit again, and the reason is said in amber.
                if (pick == 1 && a.AllOfName < 1)
                {
                    Dispatcher.BeginInvoke(new Action(PaintWhichGroup));
                    Say("All of This Name needs one name: these are "
                        + (a.IsHatch ? "hatches drawn differently." : "blocks of several names."), true);
                    return;
                }
                if (pick == 2 && a.Selection < 1)
                {
                    Dispatcher.BeginInvoke(new Action(PaintWhichGroup));
                    Say(AssignRules.NothingPickedWords(a.What), true);
                    return;
                }
                // An accepted choice resyncs the count and paints the hint, the head and the foot,
                // but not the group, so the chip just clicked is kept.
                a.Pick = pick;
                _placedCount = a.Count;
                PaintWhichHint(); PaintAssignHead(); PaintFoot();
            });
            // Puts the number box into the Nth chip; this needs the segment already made and nthAt
            // known.
            if (a.InRun) NthChip(seg, nthAt);
            if (change)
            {
                title.Margin = new Thickness(0, 0, 10, 0);
                DockPanel.SetDock(title, Dock.Left);
                head.Children.Add(title);
                seg.Margin = new Thickness(0);
                head.Children.Add(seg);
                group.Children.Add(head);
            }
            else
            {
                head.Children.Add(title);
                group.Children.Add(head);
                seg.Margin = new Thickness(0, 4, 0, 0);
                group.Children.Add(seg);
            }
            _whichHint = new TextBlock
            {
                FontSize = 11, Foreground = Hn.Br(this, "HnInk3"), TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, change ? 3 : 5, 0, 0), MaxHeight = 30,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            group.Children.Add(_whichHint);
            PaintWhichHint();
            // A change hides WhichHost and shows the group in the row docked under the head
            // instead.
            if (change)
            {
                WhichHost.Visibility = Visibility.Collapsed;
                ScopeTop(group);
                return;
            }
            WhichHost.Child = new Border
            {
                Background = Hn.Br(this, "HnPanel"), BorderBrush = Hn.Br(this, "HnEdge"),
                BorderThickness = new Thickness(1), Child = group,
            };
            WhichHost.Visibility = Visibility.Visible;
        }

        internal Border ScopeRow { get { return _scopeTop; } }

        void ScopeTop(UIElement box)
        {
            // The row is made only once and reused. It is inserted at index 1, or 0 in an empty
            // panel, so it docks right under the first child; nothing happens when the content is
            // not a DockPanel.
            var root = Content as DockPanel; if (root == null) return;
            if (_scopeTop == null)
            {
                _scopeTop = new Border
                {
                    Background = Hn.Br(this, "HnPanel"),
                    BorderBrush = Hn.Br(this, "HnEdge"),
                    BorderThickness = new Thickness(0, 0, 0, 1),
                };
                DockPanel.SetDock(_scopeTop, Dock.Top);
                root.Children.Insert(Math.Min(1, root.Children.Count), _scopeTop);
            }
            _scopeTop.Child = box;
        }

        // Every Nth of its run: N where Which Pieces lives, opening on the run's first N.
        void NthChip(Grid seg, int at)
        {
            var a = _ask;
            // Finds the chip as the at-th Button in the segment and gives up when there is none or
            // no column for it; the column turns Auto so the box and its words fit.
            var chip = at < 0 ? null : seg.Children.OfType<Button>().ElementAtOrDefault(at);
            if (chip == null || seg.ColumnDefinitions.Count <= at) return;
            seg.ColumnDefinitions[at].Width = GridLength.Auto;
            var after = new TextBlock { Text = AssignRules.EveryNthAfter(a.EveryN, a.NthCount),
                VerticalAlignment = VerticalAlignment.Center };
            _nthBox = new TextBox
            {
                Text = a.EveryN.ToString(System.Globalization.CultureInfo.InvariantCulture),
                Width = 24, Height = 16, FontSize = 10.5, Padding = new Thickness(0),
                Margin = new Thickness(3, 0, 0, 0), TextAlignment = TextAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                Background = Hn.Br(this, "HnSunken"), Foreground = Hn.Br(this, "HnInk"),
                BorderBrush = Hn.Br(this, "HnEdge"), BorderThickness = new Thickness(1),
                ToolTip = "Every Nth: type the N (3 is every 3rd, counted from the start of the run)",
            };
            AutomationProperties.SetName(_nthBox, "Every Nth of Its Run: N");
            Hn.NumericOnly(_nthBox);
            var box = _nthBox;
            box.TextChanged += (s, e) =>
            {
                // A live preview only: while typing, the words after the box show the count for
                // the typed N when it is 2 or more. Nothing is committed until Enter or loss of
                // focus calls TakeNth.
                int n; if (int.TryParse((box.Text ?? "").Trim(), out n) && n >= 2)
                    after.Text = AssignRules.EveryNthAfter(n, NthCountAt(n));
            };
            box.KeyDown += (s, e) => { if (e.Key == Key.Return) { e.Handled = true; TakeNth(box.Text); } };
            // Only commits while the window is loaded, so focus lost while the window is not
            // loaded does not change the ask.
            box.LostKeyboardFocus += (s, e) => { if (IsLoaded) TakeNth(box.Text); };
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            row.Children.Add(new TextBlock { Text = "Every", VerticalAlignment = VerticalAlignment.Center });
            row.Children.Add(box); row.Children.Add(after);
            chip.Content = row;
            chip.Padding = new Thickness(6, 0, 6, 0);
            chip.ToolTip = "Every Nth piece of the run this piece stands in becomes the item you pick; "
                + "the run's Rhythm says so, so a Re-Lay keeps them.";
        }

        int NthCountAt(int n)
        {
            var a = _ask;
            if (!a.InRun) return 0;
            // Counts the run's pieces that every Nth keeps; 0 when the piece stands in no run.
            return Core.Placing.RunPicks.EveryNthKept(a.RunOfItem.Count, n, i => a.RunOfItem[i]).Count;
        }

        // Typed or picked: every Nth, counted again, lit with how many — and picked when the window
        // can take it now. Read again from the box at entry, so a Go beside it counts what is shown.
        internal void TakeNth(string text)
        {
            var a = _ask; if (a == null || !a.InRun) return;
            // Accepts whole numbers from 2 to 999. Text that fails leaves EveryN as it was but
            // still paints, and the foot says why. Example: "1" with EveryN 3 ends "“1” is not
            // one, so it stays 3.".
            int n; bool ok = int.TryParse((text ?? "").Trim(), out n) && n >= 2 && n <= 999;
            // The same N already chosen returns early, so the group is not made again and the box
            // being typed in is not replaced.
            if (ok && n == a.EveryN && a.Pick == 3) return;
            if (ok) { a.EveryN = n; a.Pick = 3; }
            _placedCount = a.Count;
            var paint = new Action(() =>
            {
                PaintWhichGroup(); PaintAssignHead(); PaintFoot();
                if (!ok)
                    Say("Every Nth takes a whole number of 2 or more; “" + (text ?? "").Trim()
                        + "” is not one, so it stays " + a.EveryN + ".", true);
            });
            // Paints at once only on the UI thread before the window is loaded; otherwise it is
            // deferred, because PaintWhichGroup replaces the very TextBox whose event is running.
            if (Dispatcher.CheckAccess() && !IsLoaded) paint(); else Dispatcher.BeginInvoke(paint);
        }

        // The hint under the Which choices, with whatever the ask leaves out.
        void PaintWhichHint()
        {
            if (_whichHint == null) return;
            var a = _ask;
            // The hint follows the scope: every Nth, every size, then the change or assign wording
            // for the remaining picks.
            var text = a.Pick == 3 ? AssignRules.EveryNthHint(a.EveryN, a.NthCount, a.RunOfItem.Count, a.What)
                : a.Pick == 4 ? AssignRules.EverySizeHint(a.SizeWords, a.SizeIds.Count, a.Selection)
                : a.IsReplace ? AssignRules.ChangeScopeHint(a.Pick, a.What, a.AllOfName, a.Selection)
                : AssignRules.ScopeHint(a.Pick, a.What, a.AllOfName, a.Selection, a.IsHatch);
            // Whatever the ask leaves out is added after the hint, joined by spaces.
            if (a.Left != null && a.Left.Count > 0) text = text + " " + string.Join(" ", a.Left.ToArray());
            _whichHint.Text = text;
            _whichHint.ToolTip = text;
        }

        // Returns to the drawing for more picks; the answer comes back, and the count with it.
        void SelectMoreNow()
        {
            if (_ask.SelectMore == null) return;
            bool found = false;
            // The callback may throw; the fault is noted and the window is still activated again,
            // with any failure to activate swallowed.
            try { found = _ask.SelectMore(this); }
            catch (Exception ex) { Fault.Note("ChangeItemWindow — Select More did not come back", ex); }
            try { Activate(); } catch { }
            // The scope turns to the picked pieces when something more was found; otherwise it
            // stays what it was, and the count is synced either way.
            if (_ask.Pick == 2 || found) _ask.Pick = 2;
            _placedCount = _ask.Count;
            PaintWhichGroup(); PaintAssignHead(); PaintFoot();
            if (!found) Say("Nothing more was picked.", false);
        }

        // An assign (or change) of an item with no looks to pick: their tile, and the item's own
        // one where it has one.
        bool BuildAssignLooks(BlockDef def, string kind)
        {
            // Returns false for kinds that pick a look (variants, codes, sizes), leaving
            // BuildLooks to its usual path; true means the assign's looks are already painted
            // here.
            if (ChangeItemKinds.PicksALook(kind)) return false;
            var word = _ask.IsHatch ? "hatch" : "symbol";
            var own = OwnLook(def);
            bool forced = AssignForced(def, kind);
            var row = new WrapPanel();
            // The item's own tile shows only when the choice is not forced and the item has its
            // own look. Picking it sets KeepSymbol false, while the theirs tile sets it true.
            if (!forced && own != null)
            {
                string pic = null;
                try { pic = OwnPictureRead(def, own); } catch (Exception ex) { Fault.Note("ChangeItemWindow — its own look's picture", ex); }
                // An empty picture path starts the pump that builds the looks again until the
                // pictures are made.
                if (string.IsNullOrEmpty(pic)) WaitForTiles();
                row.Children.Add(Tile(PicOf(pic), CodeOf(def) ?? "", Placed(def, null),
                    ChangeItemKinds.OwnTileWords(own == "hatch" ? "hatch" : "symbol"),
                    own == "hatch" ? "Area · m²" : OwnSymbolName(def),
                    KeepSymbol == false, false, () => AssignKeep(false)));
            }
            // The count's words follow the scope: Pick 1 or 4 reads "in all", any other "picked".
            // Example: 7 with Pick 2 reads "7 picked".
            row.Children.Add(Tile(TheirsFace(), _ask.What ?? "", _ask.Count + (_ask.Pick == 1 || _ask.Pick == 4 ? " in all" : " picked"),
                _ask.IsReplace ? "What They Wear" : "Theirs", _ask.TheirsWords ?? "", KeepSymbol == true, false, () => AssignKeep(true)));
            var inner = new StackPanel { Margin = new Thickness(8, 8, 0, 0) };
            // Forced items are told theirs becomes their look; other items are asked to choose
            // between the two tiles below.
            var sentence = forced
                ? def.Name + " has no " + word + " yet: theirs becomes its " + ItsLook(def, word) + " on this project."
                : def.Name + " already has a " + word + " on this project: choose below.";
            inner.Children.Add(new TextBlock { Text = sentence, Style = (Style)FindResource("HnHint"),
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) });
            inner.Children.Add(row);
            AddCardLine(inner, def);
            Looks.Children.Add(Hn.Group(this, ChangeItemKinds.RightTitle("symbol", def.Name),
                Placed(def, null), null, inner));
            return true;
        }

        // Their own picture, the pick tile's size, centred.
        UIElement TheirsFace()
        {
            // Without a picture of their own, the asked name is shown in its place, centred in the
            // tile.
            if (!string.IsNullOrEmpty(_ask.TheirsPicture)) return PicOf(_ask.TheirsPicture);
            return new TextBlock { Text = _ask.What ?? "", FontSize = 12, Foreground = Hn.Br(this, "HnInk2"),
                TextTrimming = TextTrimming.CharacterEllipsis, HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center };
        }

        // An item with no symbol of its kind forces the choice to the kept thing: there is nothing
        // else to keep. Its own symbol of another kind never does — that is exactly the crossing.
        bool AssignForced(BlockDef def, string kind)
        {
            // True for any non-null item whose kind is "pick-symbol" or "pick-hatch". The item's
            // own look is not read here, only through the kind that KindOfPicked works out from
            // it.
            if (def == null) return false;
            return kind == "pick-symbol" || kind == "pick-hatch";
        }

        // Whether keeping what they wear changes the looks at all: the variants draw the count's
        // hatch in their own picture (always restylable); the codes and sizes draw a block, and
        // keeping it is the whole act.
        static bool KeepChangesLook(string kind) { return true; }

        // The sentence's tail: what the kept thing becomes and where its picture is drawn from.
        static string KeepBecomes(string kind, bool hatch)
        {
            // Example: "codes" gives "the code's mark", "sizes" gives "the size's block", and a
            // hatch of any other kind gives "its hatch".
            if (kind == "codes") return "the code's mark";
            if (kind == "sizes") return "the size's block";
            return "its " + (hatch ? "hatch" : "symbol");
        }

        void AssignPicked()
        {
            var p = Picked(); var kind = KindOfPicked();
            // A forced kind always keeps theirs. Otherwise, unless set by hand, an assign defaults
            // to keeping theirs and a change to the item's own look.
            if (AssignForced(p, kind)) { KeepSymbol = true; return; }
            // A pick never rides over the press that made it.
            if (!_symbolByHand) KeepSymbol = !_ask.IsReplace;
        }

        void AssignKeep(bool keep)
        {
            var p = Picked();
            // Ignored with no pick or while the pick is refused; turning keep off is refused too
            // when the kind forces it. A choice that is accepted counts as made by hand and builds
            // the looks again, because the tiles are lit by KeepSymbol.
            if (p == null || KindRefusal() != null) return;
            if (!keep && AssignForced(p, KindOfPicked())) return;
            _symbolByHand = true;
            KeepSymbol = keep;
            BuildLooks(); PaintFoot();
        }

        // The shared How They Draw After, with the assign's words, and its own truth for a piece
        // with no symbol yet or already one of the other kind.
        void PaintAssignSymbol()
        {
            var def = Picked(); var kind = KindOfPicked(); bool hatch = _ask.IsHatch;
            SymPanel.Visibility = Visibility.Visible;
            // The refusal is only worked out with a pick. Keep is enabled when the pick applies;
            // swap also needs the choice not to be forced.
            var refusal = def != null ? KindRefusal() : null;
            bool forced = AssignForced(def, kind);
            bool applies = def != null && refusal == null;
            SymHead.Text = refusal ?? (def != null ? "How They Draw After" : "How They Draw After: pick an item first");
            SymHead.Foreground = Hn.Br(this, refusal != null ? "HnAmber" : "HnInk2");
            // Lines have no keep or swap choice: every option and the size tick are hidden and
            // only the head is set.
            if (_ask.IsLine)
            {
                if (refusal == null)
                    SymHead.Text = def != null
                        ? "How They Draw After: laid as runs of the variant picked, its pieces by its family"
                        : "How They Draw After: pick a kerb, edging, channel, fence or wall first";
                KeepOpt.Visibility = Visibility.Collapsed;
                SwapOpt.Visibility = Visibility.Collapsed;
                SizeTick.Visibility = Visibility.Collapsed;
                KeepFix.Visibility = Visibility.Collapsed;
                return;
            }
            KeepOpt.IsEnabled = applies; SwapOpt.IsEnabled = applies && !forced;
            KeepOpt.Opacity = applies ? 1 : 0.45; SwapOpt.Opacity = applies && !forced ? 1 : 0.45;
            KeepOpt.Cursor = System.Windows.Input.Cursors.Hand;
            SwapOpt.Cursor = forced ? System.Windows.Input.Cursors.No : System.Windows.Input.Cursors.Hand;
            var name = def != null ? def.Name : "the item";
            var word = hatch ? "hatch" : "symbol";
            KeepTitle.Text = hatch ? "Keep the Hatch They Wear" : "Keep the Symbol They Wear";
            // Codes and sizes count as point kinds: keeping makes their block the code's mark or
            // the size's block rather than replacing the item's symbol.
            bool point = kind == "codes" || kind == "sizes";
            KeepSub.Text = def == null ? ""
                : forced ? "  it has none: theirs becomes its " + ItsLook(def, word) + " on this project"
                : point ? "  it becomes " + KeepBecomes(kind, hatch) + " on this project"
                : "  it replaces its " + word + " on this project";
            KeepOpt.ToolTip = forced
                ? name + " has no " + word + " yet: theirs becomes its " + ItsLook(def, word) + " on this project only — never the library."
                : point
                ? "Their block becomes " + KeepBecomes(kind, hatch) + " of " + name + " on this project only (never the library); the ones of that "
                    + (kind == "codes" ? "code" : "size") + " already drawn in this drawing are redrawn with it, in the same act."
                : "Their " + (hatch ? "hatch" : "block") + " becomes " + name + "'s " + word + " on this project only (never the library); "
                    + name + " already drawn in this drawing is redrawn with it, in the same act.";
            KeepTitle.Foreground = Hn.Br(this, KeepSymbol ? "HnSelInk" : "HnInk");
            KeepSub.Foreground = Hn.Br(this, KeepSymbol ? "HnSelDim" : "HnInk3");
            KeepOpt.Background = Hn.Br(this, KeepSymbol ? "HnSel" : "HnSunken");
            KeepDot.Fill = KeepSymbol ? Hn.Br(this, "HnSelEdge") : Brushes.Transparent;
            // The other way: the item's own look, redrawn over the same pieces.
            SwapTitle.Text = hatch
                ? (kind == "variants" ? "Use the Variant's Own Hatch" : "Use the Item's Own Hatch")
                : (kind == "codes" ? "Use the Code's Own Mark" : kind == "sizes" ? "Use the Size's Own Block" : "Use the Item's Own Symbol");
            SwapSub.Text = def == null ? "" : forced ? "  it has no " + word + " of its own"
                : (hatch ? "  redrawn with its hatch over the same areas" : "  the picture lit above; the tags follow");
            SwapOpt.Background = Hn.Br(this, KeepSymbol ? "HnSunken" : "HnSel");
            SwapTitle.Foreground = Hn.Br(this, KeepSymbol ? "HnInk" : "HnSelInk");
            SwapSub.Foreground = Hn.Br(this, KeepSymbol ? "HnInk3" : "HnSelDim");
            SwapDot.Fill = !KeepSymbol ? Hn.Br(this, "HnSelEdge") : Brushes.Transparent;
            // Sizing to spread is offered only for softscape blocks while theirs is kept.
            bool sizeable = !hatch && _domain == "soft";
            SizeTick.Visibility = sizeable && KeepSymbol ? Visibility.Visible : Visibility.Collapsed;
            SizeTick.IsEnabled = applies && KeepSymbol;
            KeepFix.Visibility = Visibility.Collapsed;
            // The words on what the asked name means for the picked item; empty when there are
            // none.
            var means = AssignRules.NameMeans(_ask.What, _ask.NameMeans, def != null ? def.Name : null);
            KeepWhy.Text = means ?? "";
        }

        void PaintAssignFoot()
        {
            var p = Picked(); var kind = KindOfPicked();
            // Ready needs a look picked when the kind picks one, and Go also needs a pick, no
            // refusal and at least one piece counted.
            bool ready = !ChangeItemKinds.PicksALook(kind) || _pickLook != null;
            var refusal = p != null ? KindRefusal() : null;
            int n = _ask.Count;
            bool app = p != null && ready && refusal == null && n > 0;
            PaintAssignSymbol();
            BtnGo.IsEnabled = app;
            Dot.Fill = Hn.Br(this, app ? "HnOk" : "HnInk3");
            var verb = _ask.IsReplace ? "Change" : "Assign";
            bool over = AssignForced(p, kind);
            // The button says it replaces a look only when theirs is kept over a look the item
            // already has, or over a variant; forced kinds never count, since there is nothing to
            // replace.
            bool replaces = app && KeepSymbol && !over && KeepChangesLook(kind)
                && (OwnLook(p) != null || kind == "variants");
            var becomes0 = PrimaryWhat(p);
            BtnGo.Content = p == null || !ready
                ? (_ask.IsReplace ? "Change" : "Assign")
                : AssignRules.Primary(verb, n, becomes0, replaces, _ask.IsHatch);
            // The foot gives the first reason that holds: a refusal, then no pieces, then a
            // missing look, then no item picked.
            if (!app)
            {
                Foot.Text = refusal != null ? "Refused: " + refusal
                    : n == 0 ? "Nothing left to " + verb.ToLowerInvariant() + ": see the line under Which."
                    : (p != null && !ready) ? "Pick the "
                        + (kind == "codes" ? "code" : kind == "sizes" ? "size" : "variant") + " of " + p.Name + " on the right."
                    : "Pick the " + (_ask.IsReplace ? ChangeItemKinds.Noun(_domain) : "item") + " they become."
                      + (FromLibraryRequested != null ? " Not here? From the Library…" : "");
                return;
            }
            if (_ask.IsLine)
            {
                Foot.Text = n + (n == 1 ? " line becomes a run of " : " lines become runs of ") + becomes0
                    + ": the pieces laid on them by its family, touching pieces joined into one run, "
                    + "a line a kerb's width behind found as its back · one Ctrl+Z, then save.";
                return;
            }
            bool hatch = _ask.IsHatch;
            var word = hatch ? "hatch" : "symbol";
            string sym;
            // Three endings: a forced keep says theirs becomes its look; a plain keep says what it
            // becomes; a swap says the pieces are drawn again with the item's own look.
            if (KeepSymbol && over)
                sym = ", their " + (hatch ? "hatch" : "block") + " becomes its " + ItsLook(p, word) + " on this project" + (SizeToSpread && !hatch ? ", sized to its spread" : "");
            else if (KeepSymbol && KeepChangesLook(kind))
                sym = ", their " + (hatch ? "hatch" : "block") + " becomes " + KeepBecomes(kind, hatch) + (SizeToSpread && !hatch ? ", sized to its spread" : "");
            else
                sym = hatch ? ", redrawn with its hatch over the same areas" : ", redrawn as its symbol";
            // For blocks set off their middle, a note is added when the item's own symbol is drawn
            // or the block is sized to its spread.
            var why = !hatch && _ask.OffMiddle && (!KeepSymbol || SizeToSpread)
                ? " · " + AssignRules.MiddleWords(_ask.What) : "";
            Foot.Text = n + " become " + becomes0 + sym + why + " · one Ctrl+Z, then save.";
        }

        // Enter on the list: the assign's own go done here too.
        void GoAssign()
        {
            // The same gates that enable the button, checked again, because Enter on the list
            // reaches here without the button.
            var p = Picked();
            if (p == null || _ask.Count < 1) return;
            if (ChangeItemKinds.PicksALook(KindOfPicked()) && _pickLook == null) return;
            if (KindRefusal() != null) return;
            // A forced kind always closes with keep on, and SizeToSpread survives only for a kept
            // softscape block.
            if (AssignForced(p, KindOfPicked())) KeepSymbol = true;
            SizeToSpread = SizeToSpread && KeepSymbol && _domain == "soft" && !_ask.IsHatch;
            // An assign hands back no shelf symbol, so ChosenSymbol is cleared before the results
            // are set.
            ChosenSymbol = null;
            Chosen = p; ChosenVk = _pickVk ?? ""; ChosenLight = _pickLight;
            Hn.EndDialog(this, true);
        }

        // A pick made before it opens: the names line's pick out of Possible Blocks. The item must
        // be on the list and crossable; its variant key, when given, picks the matching card look.
        public void PrePick(string itemId, string variantKey = null)
        {
            if (string.IsNullOrEmpty(itemId)) return;
            // Ids match without regard to case; a missing or crossed item is quietly not picked.
            var def = _items.FirstOrDefault(b => b != null && string.Equals(b.Id, itemId, StringComparison.OrdinalIgnoreCase));
            if (def == null || KindCrossed(def)) return;
            // A re-draw must pick a different item than the one it came from.
            if (_from != null && !Splits() && def.Id == _from.Id) return;
            Pick(def);
            // The variant key matches a look either by its Key or, for a lights look, by the key
            // worked out from its code and label; the match is picked with a repaint.
            if (!string.IsNullOrEmpty(variantKey) && ChangeItemKinds.PicksALook(KindOfPicked()))
            {
                var look = LooksOf(def).FirstOrDefault(l =>
                    string.Equals(l.Key ?? "", variantKey, StringComparison.Ordinal)
                    || (l.Tag is LightVariant vt && string.Equals(
                        CountEngine.VariantKeyOf(vt.Code, vt.Label ?? "", null, null), variantKey, StringComparison.Ordinal)));
                if (look != null) PickLook(def, look, true);
            }
        }

        // The library's stand-in for an assign with no item to change: the asked name under the
        // current library's root. Null where that library has no root.
        BlockDef AssignLibraryArm()
        {
            // Null when the current domain has no root among the categories.
            var root = Roots().FirstOrDefault(r => Domain.FromRoot(r.Name) == _domain);
            if (root == null) return null;
            return new BlockDef { Id = "", Name = _ask.What ?? "", CategoryId = root.Id };
        }

        // The draw the picked item draws as, cached per item — the read opens its file.
        string CardKind(BlockDef def)
        {
            // Null results are cached too, so a read that failed once is not tried again for the
            // same item.
            if (def == null) return null;
            string k;
            if (_cardKinds.TryGetValue(def.Id ?? "", out k)) return k;
            try { k = CardKindRead(def, _cats); }
            catch (Exception ex) { Fault.Note("ChangeItemWindow — the card's Draw As was not read", ex); k = null; }
            _cardKinds[def.Id ?? ""] = k;
            return k;
        }

        // Draws as plants, fresh from the suite's own file: the one truth a crossing is judged by.
        internal bool CardSaysPlants(BlockDef def)
        {
            // Outside softscape the answer is always false and is not cached.
            if (def == null || _domain != "soft") return false;
            bool v;
            if (_plantsCards.TryGetValue(def.Id ?? "", out v)) return v;
            try { v = DrawAsPlantsRead(def); }
            catch (Exception ex) { Fault.Note("ChangeItemWindow — the card's Draw As was not read", ex); v = false; }
            _plantsCards[def.Id ?? ""] = v;
            return v;
        }

        // The line under the looks when the picked item's card draws the other kind: the pieces
        // keep what they are, and the card is not changed. Null where nothing crosses.
        internal string CardLineText(BlockDef def)
        {
            // First case: beds drawn as hatch whose card draws plants. Example: 1 bed reads "the 1
            // bed you change stays an area", 4 read "the 4 beds you change stay areas", and 0 read
            // "the beds you change stay areas".
            if (def != null && _domain == "soft" && DrawnAs == "hatch" && CardSaysPlants(def))
            {
                int beds = _placedCount;
                var stays = beds == 1 ? "the 1 bed you change stays an area"
                    : (beds > 0 ? "the " + beds : "the") + " beds you change stay areas";
                string wearing;
                // The look named follows the choice: the item's own hatch when swapping to one it
                // has, the asked name in an assign, or else the chosen symbol.
                if (!KeepSymbol && OwnLook(def) != null) wearing = "its own hatch";
                else if (AssignMode) wearing = _ask.IsReplace ? "the hatch they wear" : string.IsNullOrEmpty(_ask.What) ? "your hatch" : _ask.What;
                else wearing = ChosenSymbol != null ? ChosenSymbol.Name : "the hatch they wear";
                return def.Name + " draws as plants on its card; " + stays + ", wearing "
                    + wearing + ". The card is not changed.";
            }
            // Second case: softscape blocks going to an item with no own look whose card kind is
            // hatch; every other pairing has no card line.
            if (def == null || _domain != "soft" || DrawnAs != "block") return null;
            // Its own block needs no card line: it is a symbol on its own.
            if (OwnLook(def) != null) return null;
            if (CardKind(def) != "hatch") return null;
            int n = _placedCount;
            var staysSymbols = n == 1 ? "the 1 you change stays a plant symbol"
                : (n > 0 ? "the " + n : "the ones") + " you change stay plant symbols";
            string wears;
            if (AssignMode) wears = _ask.IsReplace ? "the symbol they wear" : string.IsNullOrEmpty(_ask.What) ? "your block" : _ask.What;
            else wears = KeepSymbol ? "the symbol they wear" : ChosenSymbol != null ? ChosenSymbol.Name : "the symbol you pick above";
            return def.Name + " draws as an area on its card; " + staysSymbols + ", wearing "
                + wears + ". The card is not changed.";
        }

        // "symbol" reads as a plants symbol where the card line shows; every other look stays
        // the kind it is.
        string ItsLook(BlockDef def, string look)
        {
            // Example: "symbol" reads "plants symbol" only while a card line shows for the item;
            // "hatch" always stays "hatch".
            return look == "symbol" && CardLineText(def) != null ? "plants symbol" : look;
        }

        // The card line under an assign's looks, as the assign's own act is spoken of.
        void AddCardLine(StackPanel inner, BlockDef def)
        {
            // Both fields reset on every call, so a stale line is never painted; the line is only
            // made when there is text to show.
            _cardLine = null; _cardLineFor = null;
            if (inner == null || CardLineText(def) == null) return;
            _cardLine = new TextBlock
            {
                FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 8, 0),
                Foreground = Hn.Br(this, "HnAmber"),
            };
            _cardLineFor = def;
            inner.Children.Add(_cardLine);
            PaintCardLine();
        }

        // The card line's text, as the picked item's own role reads now.
        void PaintCardLine()
        {
            // Without a line there is nothing to paint; an empty text collapses the line.
            if (_cardLine == null) return;
            var line = CardLineText(_cardLineFor);
            _cardLine.Text = line ?? "";
            _cardLine.ToolTip = line;
            _cardLine.Visibility = string.IsNullOrEmpty(line) ? Visibility.Collapsed : Visibility.Visible;
        }

        // ---------------------------------------------------------------------------
        // The Which Pieces cell: the same count, inside the change.
        // ---------------------------------------------------------------------------

        WhichPiecesModel _which;
        /// <summary>
        /// The Which Pieces row, made by ShowWhich and filled by PaintWhich.
        /// </summary>
        Border _whichRow;

        public WhichPiecesModel WhichPieces
        {
            get { return _which; }
            // Setting the model makes the row again at once; null removes it.
            set { _which = value; ShowWhich(); }
        }

        void ShowWhich()
        {
            try
            {
                var root = Content as DockPanel;
                if (root == null) return;
                // The old row is removed first, so setting the model again never stacks rows; it
                // is inserted under the first child like the scope row.
                if (_whichRow != null) { root.Children.Remove(_whichRow); _whichRow = null; }
                if (_which == null) return;
                _whichRow = new Border
                {
                    Background = Hn.Br(this, "HnPanel"),
                    BorderBrush = Hn.Br(this, "HnEdge"),
                    BorderThickness = new Thickness(0, 0, 0, 1),
                    Height = 30,
                };
                DockPanel.SetDock(_whichRow, Dock.Top);
                root.Children.Insert(Math.Min(1, root.Children.Count), _whichRow);
                PaintWhich();
            }
            catch (Exception ex) { Fault.Note("ChangeItemWindow — the Which Pieces row was not built", ex); }
        }

        void PaintWhich()
        {
            if (_whichRow == null || _which == null) return;
            var w = _which;
            var row = new DockPanel { Margin = new Thickness(12, 0, 12, 0), LastChildFill = true };
            row.Children.Add(new TextBlock { Text = "Which Pieces", Width = 92, VerticalAlignment = VerticalAlignment.Center, Foreground = Hn.Br(this, "HnInk2") });
            // In this model 1 is the picked pieces and 2 is every Nth of the run, unlike the ask's
            // codes; a refused click only paints again, so the old chip is lit again.
            var labels = Core.Placing.RunPicks.Labels(w.Selected, w.RunCount, w.N, w.AllOfType);
            var seg = Hn.Seg(this, labels, w.Pick, i =>
            {
                // Every Nth needs a run of at least two pieces, and the picked scope needs at
                // least one selected piece.
                if (i == 2 && w.RunCount < 2) { PaintWhich(); return; }
                if (i == 1 && w.Selected < 1) { PaintWhich(); return; }
                w.Pick = i; PlacedCount = w.Count; PaintWhich();
            });
            seg.Margin = new Thickness(0);
            seg.VerticalAlignment = VerticalAlignment.Center;
            var nBox = new TextBox
            {
                Width = 32, Height = 22, Padding = new Thickness(0), FontSize = 11.5,
                Text = w.N.ToString(System.Globalization.CultureInfo.InvariantCulture),
                TextAlignment = TextAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center,
                Margin = new Thickness(6, 0, 0, 0), IsEnabled = w.RunCount > 1,
                Background = Hn.Br(this, "HnSunken"), Foreground = Hn.Br(this, "HnInk"),
                BorderBrush = Hn.Br(this, "HnEdge"), ToolTip = "Every Nth: the N (3 = every 3rd, counted from the start of the run)",
            };
            // N is committed on focus loss only when it is 2 or more and differs from the current
            // N; the count is refreshed only while every Nth is the current pick.
            nBox.LostFocus += (s, e) => { int n; if (int.TryParse(nBox.Text, out n) && n >= 2 && n != w.N) { w.N = n; if (w.Pick == 2) PlacedCount = w.Count; PaintWhich(); } };
            // Enter moves focus on, and the loss of focus then commits the number.
            nBox.KeyDown += (s, e) => { if (e.Key == Key.Return) { e.Handled = true; Keyboard_Move(nBox); } };
            DockPanel.SetDock(nBox, Dock.Right);
            row.Children.Add(nBox);
            row.Children.Add(seg);
            _whichRow.Child = row;
            // The ordinal uses at least 2, so an N below that still reads as every 2nd.
            _whichRow.ToolTip = w.Pick == 2 ? "Every " + Core.Placing.RunPicks.Ordinal(Math.Max(2, w.N)) + " of its run becomes the item you pick, and the run's Rhythm says so: a Re-Lay keeps them." : "Which of the placed pieces change: each choice is counted.";
        }

        static void Keyboard_Move(UIElement e)
        {
            // Failure to move focus is swallowed; the key press is already handled.
            try { e.MoveFocus(new System.Windows.Input.TraversalRequest(System.Windows.Input.FocusNavigationDirection.Next)); } catch { }
        }

        bool AssignMode { get { return _ask != null; } }

        /// <summary>
        /// Results read by the caller once the dialog ends with true.
        /// </summary>
        public BlockDef Chosen { get; private set; }
        public string ChosenVk { get; private set; }
        public LightVariant ChosenLight { get; private set; }
        public bool KeepSymbol { get; private set; }
        public bool SizeToSpread { get; private set; }

        void Size_Changed(object sender, RoutedEventArgs e)
        {
            // A missing tick reads as unchecked, and the foot follows at once.
            SizeToSpread = SizeTick != null && SizeTick.IsChecked.GetValueOrDefault();
            PaintFoot();
        }

        /// <summary>
        /// In assign mode the click goes to AssignKeep(true); otherwise it is ignored when no
        /// choice applies.
        /// </summary>
        void Keep_Click(object sender, MouseButtonEventArgs e)
        {
            if (AssignMode) { AssignKeep(true); return; }
            if (!ChoiceApplies()) return;
            // Keeping is blocked while a keep refusal stands and the symbol choice applies.
            if (!string.IsNullOrEmpty(KeepRefusal) && SymbolChoiceApplies()) return;
            _symbolByHand = true;
            KeepSymbol = true;
            PaintSymbol(); PaintFoot();
        }

        void Swap_Click(object sender, MouseButtonEventArgs e)
        {
            // Unlike keep, swapping has no guard outside assign mode.
            if (AssignMode) { AssignKeep(false); return; }
            _symbolByHand = true;
            KeepSymbol = false;
            PaintSymbol(); PaintFoot();
        }

        /// <summary>
        /// The shelf or picker symbol to draw with. It is cleared when another item or domain is
        /// picked, when its kind no longer fits the shelf, and in Go when it is not needed.
        /// </summary>
        public CategorySymbol ChosenSymbol { get; private set; }

        // The plant hatch's look, only while it is still the symbol chosen.
        internal PlantHatchPick.Choice ChosenHatchLook
        {
            get
            {
                // Returns null once the chosen symbol no longer has the hatch look's symbol id, so
                // a stale hatch look never goes out.
                if (_hatchLook == null || _hatchLook.Symbol == null || ChosenSymbol == null
                    || !string.Equals(_hatchLook.Symbol.Id, ChosenSymbol.Id, StringComparison.Ordinal)) return null;
                return _hatchLook;
            }
        }

        public int PlacedCount
        {
            get { return _placedCount; }
            // Setting the count paints the head and the foot.
            set { _placedCount = value; PaintHead(); PaintFoot(); }
        }

        public Func<BlockDef, BlockDef> FromLibraryRequested
        {
            get { return _fromLibrary; }
            set
            {
                _fromLibrary = value;
                // The library button shows only while a handler is set.
                if (LibBtn != null) LibBtn.Visibility = value != null ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        void KeepFix_Click(object sender, RoutedEventArgs e)
        {
            // The dialog ends with false first, then Project Health is opened; a failure there is
            // noted, not thrown.
            if (OpenHealthRequested == null) return;
            Hn.EndDialog(this, false);
            try { OpenHealthRequested(); }
            catch (Exception ex) { Fault.Note("ChangeItemWindow — Project Health did not open", ex); }
        }

        /// <summary>
        /// Example: an item with a symbol starts on swap (false); one without starts on keep
        /// (true).
        /// </summary>
        public static bool StartsOnKeep(bool pickedHasSymbol) { return !pickedHasSymbol; }

        public string DrawnAs
        {
            get { return _drawnAs; }
            set
            {
                // The same value does nothing; a new value builds the list and the foot again once
                // the list host exists.
                if (_drawnAs == value) return;
                _drawnAs = value;
                if (ItemHost != null) { Build(); PaintFoot(); }
            }
        }

        public string KeepRefusal
        {
            get { return _keepRefusal; }
            set
            {
                _keepRefusal = value;
                // A refusal always turns keep off before painting.
                if (!string.IsNullOrEmpty(value)) KeepSymbol = false;
                if (ItemHost != null) { PaintSymbol(); PaintFoot(); }
            }
        }

        string SymbolKindOf(BlockDef def)
        {
            if (def == null) return null;
            string kind;
            // Cached by id, null kinds included. Uncached reads fall back from the item's own look
            // to a survey of the drawing and swallow errors as null.
            if (_kinds.TryGetValue(def.Id ?? "", out kind)) return kind;
            kind = SymbolKindUncached(def);
            _kinds[def.Id ?? ""] = kind;
            return kind;
        }

        string SymbolKindUncached(BlockDef def)
        {
            try
            {
                if (def == null) return null;
                var own = OwnLook(def);
                if (own != null) return own;
                // Only reached when the item has no look of its own.
                return PlacedKindRead(def);
            }
            catch { return null; }
        }

        string OwnLook(BlockDef def)
        {
            if (def == null) return null;
            string own;
            // Null is cached too; a failed read is noted and cached as null.
            if (_own.TryGetValue(def.Id ?? "", out own)) return own;
            try { own = OwnLookRead(def); }
            catch (Exception ex) { Fault.Note("ChangeItemWindow — an item's own look was not read", ex); own = null; }
            _own[def.Id ?? ""] = own;
            return own;
        }

        static string OwnLookOf(BlockDef def)
        {
            // The symbol id comes from the first job block when there is one, else from the item.
            // A found symbol gives "hatch" or "block"; otherwise a base hatch gives "hatch", and
            // null means no own look.
            var job = Db.BlockJobFirst(def.Id);
            var symbolId = job != null ? job.SymbolId : def.SymbolId;
            if (!string.IsNullOrEmpty(symbolId))
            {
                var sym = Db.GetCategorySymbol(symbolId);
                if (sym != null) return sym.IsHatch ? "hatch" : "block";
            }
            if (Db.HasBaseHatch(def.Id)) return "hatch";
            return null;
        }

        static string PlacedKindOf(BlockDef def)
        {
            // Only a pure set gives a kind: hatches and no blocks is "hatch", blocks and no
            // hatches is "block", and mixed or empty is null.
            var scope = LandscapeSuite.Drawing.HardscapeRetag.Survey(def.Id, def.Name, null, null);
            if (scope.Hatches > 0 && scope.Blocks == 0) return "hatch";
            if (scope.Blocks > 0 && scope.Hatches == 0) return "block";
            return null;
        }

        static string OwnPictureOf(BlockDef def, string own)
        {
            // A hatch uses its swatch. A block uses its symbol's thumbnail when the job or the
            // item names a symbol that exists, and otherwise the block's own swatch.
            if (own == "hatch") return LandscapeSuite.Drawing.HatchReplacer.PlantSwatchCached(def);
            var job = Db.BlockJobFirst(def.Id);
            var symbolId = job != null ? job.SymbolId : def.SymbolId;
            var sym = string.IsNullOrEmpty(symbolId) ? null : Db.GetCategorySymbol(symbolId);
            if (sym == null) return LandscapeSuite.Drawing.BlockReplacer.BlockSwatchCached(def);
            return ThumbnailService.SymbolThumbCached(sym);
        }

        static List<CategorySymbol> ShelfOf(BlockDef def, bool hatches)
        {
            // Hatches take hatch symbols; blocks take those that are neither hatch nor linear.
            return Db.GetCategorySymbols(def.CategoryId)
                .Where(s => hatches ? s.IsHatch : !s.IsHatch && !s.IsLinear).ToList();
        }

        bool KindCrossed(BlockDef def)
        {
            // Never crossed without a DrawnAs or in split kinds, and a bed going to a plants card
            // is allowed. Example: DrawnAs "block" and an item of kind "hatch" is crossed, so its
            // row is dimmed.
            if (string.IsNullOrEmpty(DrawnAs) || Splits()) return false;
            if (BedToPlantsCard(def)) return false;
            var kind = SymbolKindOf(def);
            return kind != null && kind != DrawnAs;
        }

        bool BedToPlantsCard(BlockDef def)
        {
            // Beds drawn as hatch may go to an item whose card draws plants, as long as its own
            // look is not a block.
            return def != null && DrawnAs == "hatch" && CardSaysPlants(def) && OwnLook(def) != "block";
        }

        /// <summary>
        /// Null when nothing is picked or the id is no longer in the list.
        /// </summary>
        BlockDef Picked() { return _items.FirstOrDefault(b => b.Id == _pickId); }

        string PickedSymbolKind() { return SymbolKindOf(Picked()); }

        /// <summary>
        /// The symbol choice applies to non-split kinds not drawn as hatch.
        /// </summary>
        bool SymbolChoiceApplies() { return !Splits() && DrawnAs != "hatch"; }

        bool HatchChoiceApplies()
        {
            var def = Picked();
            // The hatch choice applies only in a change of hatches to an item with no own look.
            return !Splits() && DrawnAs == "hatch" && _from != null && def != null && OwnLook(def) == null;
        }

        bool ChoiceApplies() { return SymbolChoiceApplies() || HatchChoiceApplies(); }

        string KindOfPicked()
        {
            var def = Picked();
            // The kind hangs on the domain, the picked item's own look (null with no pick) and
            // DrawnAs.
            return ChangeItemKinds.KindOf(_domain, def == null ? null : OwnLook(def), DrawnAs);
        }

        string KindRefusal()
        {
            if (string.IsNullOrEmpty(DrawnAs)) return null;
            // Lines take their refusal from the ask's callback; without one they are never
            // refused.
            if (DrawnAs == "line")
            {
                if (_ask == null || _ask.Refuse == null) return null;
                return _ask.Refuse(Picked(), _pickVk ?? "");
            }
            var def = Picked();
            var kind = PickedSymbolKind();
            // No refusal with no pick, an unknown kind, a matching kind, or a bed going to a
            // plants card.
            if (def == null || kind == null || kind == DrawnAs || BedToPlantsCard(def)) return null;
            return def.Name + " " + ChangeItemKinds.CrossedWords(DrawnAs, kind) + ". Pick one that draws as "
                + (DrawnAs == "block" ? "symbols" : "an area") + ", or change how it draws on its card first.";
        }

        bool PickedHasSymbol()
        {
            var def = Picked();
            return def != null && OwnLook(def) != null;
        }

        /// <summary>
        /// The change and name entry: no ask, so the window is not in assign mode.
        /// </summary>
        public ChangeItemWindow(BlockDef from, string vkFrom, string fromLabel, List<Category> cats, string domain, string domainName)
            : this(from, vkFrom, fromLabel, cats, domain, domainName, null)
        {
        }

        /// <summary>
        /// The assign entry: the changed pieces carry no variant key and the ask's code serves as
        /// the label.
        /// </summary>
        public ChangeItemWindow(AssignAsk ask, BlockDef from, List<Category> cats, string domain, string domainName)
            : this(from, "", ask != null ? ask.WhatCode : "", cats, domain, domainName, ask)
        {
        }

        /// <summary>
        /// Per-item caches keyed by id: the card's draw kind, whether the card draws plants, the
        /// looks, the own look and the symbol kind.
        /// </summary>
        readonly Dictionary<string, string> _cardKinds = new Dictionary<string, string>(StringComparer.Ordinal);
        readonly Dictionary<string, bool> _plantsCards = new Dictionary<string, bool>(StringComparer.Ordinal);
        List<BlockDef> _items = new List<BlockDef>();
        /// <summary>
        /// Ids brought in from the library, matched without regard to case and marked new in their
        /// rows.
        /// </summary>
        readonly HashSet<string> _newIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, List<PlantCardPickerWindow.Look>> _looks = new Dictionary<string, List<PlantCardPickerWindow.Look>>(StringComparer.Ordinal);
        readonly Dictionary<string, string> _own = new Dictionary<string, string>(StringComparer.Ordinal);
        readonly Dictionary<string, string> _kinds = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Shelf symbols keyed by category id plus "|h" or "|b".
        /// </summary>
        readonly Dictionary<string, List<CategorySymbol>> _catSyms = new Dictionary<string, List<CategorySymbol>>(StringComparer.Ordinal);

        ChangeItemWindow(BlockDef from, string vkFrom, string fromLabel, List<Category> cats, string domain, string domainName, AssignAsk ask)
        {
            // Null strings become empty ones; a missing domain name falls back to the domain code.
            _ask = ask;
            _from = from;
            _vkFrom = vkFrom ?? "";
            _cats = cats ?? new List<Category>();
            _domain = domain ?? "";
            _domainName = string.IsNullOrEmpty(domainName) ? _domain : domainName;
            _fromLabel = fromLabel ?? "";
            InitializeComponent();
            Width = 920;
            Height = 600;
            Hn.FitScreen(this);
            // The window is owned by the AutoCAD main window; any failure to set that is
            // swallowed.
            try { new WindowInteropHelper(this).Owner = Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow.Handle; }
            catch { }
            FindHint.Text = ChangeItemKinds.FindHint(_domain);
            LibBtn.Visibility = Visibility.Collapsed;
            PaintHead();
            Loaded += (s, e) => Find.Focus();
            // Keep starts on before StartAssign, so its defaults apply over it.
            KeepSymbol = true;
            // StartAssign comes before Load and Build because it fixes the scope and DrawnAs that
            // those read.
            if (AssignMode) StartAssign();
            Load();
            Build();
        }

        // The kinds whose items split into variants, codes or sizes.
        bool Splits() { return _domain == "hard" || _domain == "furn" || _domain == "light"; }

        void Load()
        {
            // Nulls are skipped. Each item's domain comes from the item or, failing that, from its
            // categories, and is matched without regard to case.
            var list = new List<BlockDef>();
            try
            {
                foreach (var def in JobItemsRead() ?? new List<BlockDef>())
                {
                    if (def == null) continue;
                    var dom = !string.IsNullOrEmpty(def.Domain) ? def.Domain : Domain.Of(def, _cats);
                    if (string.Equals(dom, _domain, StringComparison.OrdinalIgnoreCase)) list.Add(def);
                }
            }
            catch (Exception ex) { Fault.Note("ChangeItemWindow — the project's items are not listed", ex); }
            list.Sort((x, y) => string.Compare(x.Name ?? "", y.Name ?? "", StringComparison.OrdinalIgnoreCase));
            _items = list;
            // Read again on every Load, so a domain switch uses fresh codes and counts.
            _codeCtx = ItemLooks.CodeCtx();
            _placed = ItemLooks.PlacedByKey();
        }

        List<PlantCardPickerWindow.Look> LooksOf(BlockDef def)
        {
            // Cached per id; a failed read is noted and an empty list is cached.
            if (def == null) return new List<PlantCardPickerWindow.Look>();
            List<PlantCardPickerWindow.Look> got;
            if (_looks.TryGetValue(def.Id ?? "", out got)) return got;
            try { got = LooksRead(_domain, def, _codeCtx, _placed) ?? new List<PlantCardPickerWindow.Look>(); }
            catch (Exception ex)
            {
                Fault.Note("ChangeItemWindow — the looks of " + def.Name, ex);
                got = new List<PlantCardPickerWindow.Look>();
            }
            // Furniture with one plain look lists its declared variants, all in the same picture.
            if (_domain == "furn" && got.Count == 1 && string.IsNullOrEmpty(got[0].Key))
            {
                // Only used when the single look has no key; the declared variants then share its
                // picture.
                var declared = DeclaredVariants(def);
                if (declared.Count > 0)
                {
                    var first = got[0];
                    got = declared.Select(vk => new PlantCardPickerWindow.Look
                    {
                        Key = vk,
                        Code = ItemLooks.Code(_codeCtx, def, vk),
                        Line1 = ProjectItemsWindow.VariantWords(vk),
                        Placed = ItemLooks.PlacedWords(_placed, def, vk),
                        PicturePath = first.PicturePath,
                    }).ToList();
                }
            }
            // The result, furniture expansion included, is cached.
            _looks[def.Id ?? ""] = got;
            return got;
        }

        static List<string> DeclaredVariants(BlockDef def)
        {
            // Declared variants first, then allocated ones, with empties and duplicates skipped;
            // on error, what was gathered is kept.
            var keys = new List<string>();
            try
            {
                foreach (var vk in Db.GetDeclaredVariants(def.Id))
                    if (!string.IsNullOrEmpty(vk) && !keys.Contains(vk)) keys.Add(vk);
                foreach (var vk in Db.GetAllocatedVariants(def.Id))
                    if (!string.IsNullOrEmpty(vk) && !keys.Contains(vk)) keys.Add(vk);
            }
            catch (Exception ex) { Fault.Note("ChangeItemWindow — variants are not listed", ex); }
            return keys;
        }

        /// <summary>
        /// The placed words for an item and variant key, from the counts read in Load.
        /// </summary>
        string Placed(BlockDef def, string vk) { return ItemLooks.PlacedWords(_placed, def, vk); }

        string CodeOf(BlockDef def) { return ItemLooks.Code(_codeCtx, def, ""); }

        void PaintHead()
        {
            // In naming mode the head counts unnamed objects. Example: 0 with label L reads "the
            // unnamed objects (L)", and a change of 5 hatches reads " (5 areas in this drawing)".
            if (FromName == null) return;
            if (AssignMode) { PaintAssignHead(); return; }
            bool naming = _from == null;
            Verb.Text = naming ? "Name " : "Change ";
            FromName.Text = naming ? "" : _from.Name ?? "";
            FromCode.Text = naming || string.IsNullOrEmpty(_fromLabel) ? "" : " " + _fromLabel;
            var areas = DrawnAs == "hatch" ? (_placedCount == 1 ? " area" : " areas") : "";
            FromCount.Text = naming
                ? (_placedCount > 0 ? _placedCount + " unnamed object" + (_placedCount == 1 ? "" : "s") : "the unnamed objects")
                    + (string.IsNullOrEmpty(_fromLabel) ? "" : " (" + _fromLabel + ")")
                : _placedCount > 0 ? " (" + _placedCount + areas + " in this drawing)" : "";
            Question.Text = ChangeItemKinds.Question(_domain, naming);
            Title = naming ? "Name " + (_placedCount > 0 ? _placedCount + " " : "") + "To…"
                : ActTitle(true, _placedCount, _from.Name);
        }

        internal static string ActTitle(bool change, int n, string what)
        {
            // Example: an assign of 0 with no name gives "Assign To…".
            return (change ? "Change " : "Assign ") + (n > 0 ? n + " " : "")
                + (string.IsNullOrEmpty(what) ? "" : what + " ") + "To…";
        }

        // The find box matches the name, the code, a common name, and in split kinds each look.
        bool Hit(BlockDef def, string q)
        {
            // An empty query matches every item. Otherwise a case-insensitive part of the name,
            // code, any attribute whose key contains "common", or in split kinds a look's code or
            // first line, makes a hit.
            if (string.IsNullOrEmpty(q)) return true;
            var words = new List<string> { def.Name, CodeOf(def) };
            try
            {
                foreach (var attr in def.Attrs ?? new Dictionary<string, string>())
                    if (attr.Key != null && attr.Key.IndexOf("common", StringComparison.OrdinalIgnoreCase) >= 0)
                        words.Add(attr.Value);
            }
            catch { }
            if (Splits())
            {
                foreach (var look in LooksOf(def))
                {
                    words.Add(look.Code);
                    words.Add(look.Line1);
                }
            }
            return words.Any(w => !string.IsNullOrEmpty(w) && w.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        void Build()
        {
            // The assign chrome is painted again first, then the filtered list, then the looks and
            // the foot, in that order, so the foot sees the current looks.
            if (AssignMode) PaintAssignChrome();
            ItemHost.Children.Clear();
            var q = (Find.Text ?? "").Trim();
            var hits = _items.Where(b => Hit(b, q)).ToList();
            var list = new StackPanel();
            // The header counts hits. Example: 1 reads "1 item".
            list.Children.Add(Head(ChangeItemKinds.ListHead(_domainName), hits.Count + " item" + (hits.Count == 1 ? "" : "s")));
            foreach (var def in hits) list.Children.Add(ItemRow(def));
            // An empty list says whether the project has no items at all or only none matching the
            // query.
            if (hits.Count == 0)
            {
                list.Children.Add(new TextBlock
                {
                    Text = _items.Count == 0
                        ? "This project has no " + (_domainName ?? "").ToLowerInvariant() + " items yet."
                            + (FromLibraryRequested != null ? " From the Library… brings one in." : "")
                        : "Nothing on this project matches “" + q + "”.",
                    Style = (Style)FindResource("HnHint"), Margin = new Thickness(8, 4, 8, 4),
                    TextWrapping = TextWrapping.Wrap,
                });
            }
            ItemHost.Children.Add(new Border
            {
                Background = Hn.Br(this, "HnPanel"), BorderBrush = Hn.Br(this, "HnEdge"),
                BorderThickness = new Thickness(1), Child = list,
            });
            BuildLooks();
            PaintFoot();
        }

        UIElement Head(string title, string count)
        {
            var row = new DockPanel { LastChildFill = true, VerticalAlignment = VerticalAlignment.Center };
            var counted = new TextBlock { Text = count, FontSize = 11, Foreground = Hn.Br(this, "HnInk3") };
            DockPanel.SetDock(counted, Dock.Right);
            row.Children.Add(counted);
            row.Children.Add(new TextBlock
            {
                Text = title, FontSize = 11.5, FontWeight = FontWeights.SemiBold,
                Foreground = Hn.Br(this, "HnInk"), TextTrimming = TextTrimming.CharacterEllipsis,
            });
            return new Border
            {
                Background = Hn.Br(this, "HnHeader"), BorderBrush = Hn.Br(this, "HnEdge"),
                BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(8, 0, 8, 0),
                Height = 24, Child = row,
            };
        }

        UIElement ItemRow(BlockDef def)
        {
            bool splits = Splits();
            // Only in non-split kinds is the item being changed its own row.
            bool me = !splits && _from != null && def.Id == _from.Id;
            bool crossed = KindCrossed(def);
            bool isNew = _newIds.Contains(def.Id ?? "");
            bool sel = _pickId == def.Id;
            var face = new Border
            {
                Width = 26, Height = 20, BorderBrush = Hn.Br(this, "HnEdge2"),
                BorderThickness = new Thickness(1), Background = Hn.Br(this, "HnShot"),
            };
            try
            {
                var pic = ThumbPeek.BestPicture(def);
                if (!string.IsNullOrEmpty(pic) && File.Exists(pic))
                    face.Child = new Image { Source = ImageCache.Get(pic, 60), Stretch = Stretch.UniformToFill };
            }
            catch (Exception ex) { Fault.Note("ChangeItemWindow — a face did not load", ex); }
            // Only looks with a key count as variants.
            int variants = splits ? LooksOf(def).Count(l => !string.IsNullOrEmpty(l.Key)) : 0;
            var crossWords = crossed ? ChangeItemKinds.CrossedWords(DrawnAs, SymbolKindOf(def)) : null;
            string sub;
            // Split kinds show their row word. Others show the code, or a dash when there is no
            // code and nothing crosses, and crossed words are added after " · ".
            if (splits) sub = ChangeItemKinds.RowWord(_domain, null, variants);
            else
            {
                var code = CodeOf(def);
                sub = string.IsNullOrEmpty(code) ? (crossWords == null ? "—" : "") : code;
            }
            if (crossWords != null) sub = sub.Length == 0 ? crossWords : sub + " · " + crossWords;
            var drawn = ChangeItemKinds.DrawnWords(Placed(def, null));
            var names = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 2, 0, 2) };
            names.Children.Add(new TextBlock
            {
                Text = def.Name ?? "", Foreground = Hn.Br(this, sel ? "HnSelInk" : "HnInk"),
                TextTrimming = TextTrimming.CharacterEllipsis,
            });
            // The item being changed is labelled in place of its sub-line, and its line never
            // wraps.
            if (me) sub = "The One You Are Changing";
            bool wraps = crossWords != null && !me;
            names.Children.Add(new TextBlock
            {
                Text = isNew ? "new on this project · from the library" : sub, FontSize = 10.5,
                TextTrimming = wraps ? TextTrimming.None : TextTrimming.CharacterEllipsis,
                TextWrapping = wraps ? TextWrapping.Wrap : TextWrapping.NoWrap,
                Foreground = Hn.Br(this, isNew || me ? "HnAmber" : sel ? "HnSelDim" : "HnInk3"),
            });
            var count = new TextBlock
            {
                Text = drawn, FontSize = 10.5, Foreground = Hn.Br(this, sel ? "HnSelInk" : "HnInk3"),
                ToolTip = drawn, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis,
            };
            var target = def;
            // Clicks on the item being changed or on a crossed item do nothing.
            var row = Hn.ListRow(this, Cols, new UIElement[] { face, names, count }, sel, () =>
            {
                if (me || crossed) return;
                Pick(target);
            });
            if (me || crossed)
            {
                row.Opacity = 0.45;
                row.Cursor = Cursors.No;
                if (crossed)
                    row.ToolTip = def.Name + " " + crossWords + ": a block is changed to a symbol, a hatch to a hatch, never across. Change how it draws on its card first.";
            }
            else
            {
                // A double click picks and, when Go is enabled, goes at once.
                row.PreviewMouseLeftButtonDown += (s, e) =>
                {
                    if (e.ClickCount < 2) return;
                    e.Handled = true;
                    Pick(target);
                    if (BtnGo.IsEnabled) Go();
                };
            }
            return row;
        }

        // The right side: what the picked item draws as, as pictures to pick from.
        void BuildLooks()
        {
            // The card line is dropped, so PaintCardLine cannot write to a line from an earlier
            // build.
            Looks.Children.Clear();
            _cardLine = null;
            var def = Picked();
            if (def == null)
            {
                Looks.Children.Add(new TextBlock
                {
                    Text = "Pick an item on the left: what it draws as shows here, as pictures.",
                    Style = (Style)FindResource("HnHint"), Margin = new Thickness(8, 8, 8, 0),
                    TextWrapping = TextWrapping.Wrap,
                });
                PaintSymbol();
                return;
            }
            var kind = KindOfPicked();
            // Assign mode paints its own looks for kinds that pick none, and the symbol panel is
            // painted here.
            if (AssignMode && BuildAssignLooks(def, kind)) { PaintSymbol(); return; }
            var tiles = new WrapPanel();
            var inner = new StackPanel { Margin = new Thickness(8, 8, 0, 0) };
            string ways;
            UIElement extra = null;
            // A fixed kind shows one tile of the item's own look, always lit and with no pick
            // action.
            if (kind == "symbol" || kind == "hatch")
            {
                string pic = null;
                try { pic = OwnPictureRead(def, OwnLook(def)); }
                catch (Exception ex) { Fault.Note("ChangeItemWindow — its own look's picture", ex); }
                if (string.IsNullOrEmpty(pic)) WaitForTiles();
                tiles.Children.Add(Tile(PicOf(pic), CodeOf(def) ?? "", Placed(def, null), ChangeItemKinds.OwnTileWords(kind),
                    kind == "hatch" ? "Area · m²" : OwnSymbolName(def), true, false, null));
                ways = "1 way";
            }
            else if (ChangeItemKinds.PicksALook(kind))
            {
                var looks = LooksOf(def);
                // A single look is picked without a repaint, so BuildLooks does not recurse; the
                // look being changed from is never picked this way.
                if (looks.Count == 1 && _pickLook == null && !IsFromLook(def, looks[0])) PickLook(def, looks[0], false);
                double scale = 0;
                // Every size shares one fit scale, so all sizes are drawn to the same scale in a
                // 150 by 104 tile.
                if (kind == "sizes")
                    scale = MadeShapeView.FitScale(looks.Where(l => l.Size != null).Select(l => MadeShapeView.GeomOf(l.Size)), 150, 104, 12);
                foreach (var look in looks)
                {
                    var l = look;
                    bool isFrom = IsFromLook(def, l);
                    UIElement pic = l.Size != null
                        ? MadeShapeView.Picture(this, def, l.Size, 150, 104, scale, 12, 2, false, Unit(), true)
                        : PicOf(l.PicturePath);
                    if (l.Size == null && string.IsNullOrEmpty(l.PicturePath)) WaitForTiles();
                    // The look being changed from is dimmed, labelled, and offers no pick.
                    tiles.Children.Add(Tile(pic, l.Code ?? "", l.Placed, l.Line1, isFrom ? "The One You Are Changing" : l.Line2,
                        ReferenceEquals(_pickLook, l), isFrom, isFrom ? null : new Action(() => PickLook(def, l, true))));
                }
                ways = looks.Count + (kind == "codes" ? " code" : kind == "sizes" ? " size" : " variant") + (looks.Count == 1 ? "" : "s");
                // Variants with none yet offer a new-variant button. After its callback the item's
                // cached looks are dropped and the list is built again.
                if (looks.Count == 0 && kind == "variants" && NewVariantRequested != null)
                {
                    var target = def;
                    var newVariant = Hn.BtnSmall(this, "＋ New Variant…", new Action(() =>
                    {
                        try { NewVariantRequested(target); }
                        catch (Exception ex) { Fault.Note("ChangeItemWindow — the Variant Card did not open", ex); }
                        _looks.Remove(target.Id ?? "");
                        Build();
                    }));
                    newVariant.HorizontalAlignment = HorizontalAlignment.Left;
                    newVariant.ToolTip = "Make " + target.Name + "'s first variant on its card, then pick it here.";
                    extra = newVariant;
                }
            }
            else
            {
                // A chosen symbol of the wrong kind is dropped, and one not on the shelf is shown
                // first, so the pick stays visible.
                bool hatches = kind == "pick-hatch";
                var shelf = Shelf(def, hatches);
                if (ChosenSymbol != null && ChosenSymbol.IsHatch != hatches) ChosenSymbol = null;
                var shown = shelf.ToList();
                if (ChosenSymbol != null && !shown.Any(s => s.Id == ChosenSymbol.Id)) shown.Insert(0, ChosenSymbol);
                foreach (var symbol in shown)
                {
                    var s = symbol;
                    string pic = null;
                    try { pic = s.IsHatch ? ThumbnailService.SymbolOverlayThumbCached(s) : ThumbnailService.SymbolThumbCached(s); }
                    catch (Exception ex) { Fault.Note("ChangeItemWindow — a symbol picture did not load", ex); }
                    if (string.IsNullOrEmpty(pic)) WaitForTiles();
                    tiles.Children.Add(Tile(PicOf(pic), s.Name ?? "", "", ShelfName(def), "",
                        ChosenSymbol != null && ChosenSymbol.Id == s.Id, false, () =>
                        {
                            // A shelf tile swaps to that symbol by hand and builds the looks and
                            // foot again.
                            _symbolByHand = true;
                            KeepSymbol = false;
                            ChosenSymbol = s;
                            BuildLooks();
                            PaintFoot();
                        }));
                }
                tiles.Children.Add(AllSymbolsTile(def, hatches));
                ways = shown.Count + (hatches ? " hatch" + (shown.Count == 1 ? "" : "es") : " symbol" + (shown.Count == 1 ? "" : "s"));
            }
            // An item with a card line that picks a symbol gets its own hint; every other kind
            // uses the kind's hint.
            inner.Children.Add(new TextBlock
            {
                Text = CardLineText(def) != null && kind == "pick-symbol"
                    ? def.Name + " has no symbol yet: pick it here. It is kept as its plants symbol on this project, in the same act."
                    : ChangeItemKinds.Hint(kind, def.Name),
                Style = (Style)FindResource("HnHint"), TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 8),
            });
            inner.Children.Add(tiles);
            if (extra != null) inner.Children.Add(extra);
            AddCardLine(inner, def);
            Looks.Children.Add(Hn.Group(this, ChangeItemKinds.RightTitle(kind, def.Name), ways, null, inner));
            PaintSymbol();
        }

        // The look the pieces being changed already wear.
        bool IsFromLook(BlockDef def, PlantCardPickerWindow.Look l)
        {
            // Only a look of the item being changed can match, by key or by the lights key.
            if (_from == null || def == null || def.Id != _from.Id || l == null) return false;
            if (string.Equals(l.Key ?? "", _vkFrom, StringComparison.Ordinal)) return true;
            var light = l.Tag as LightVariant;
            if (light != null)
                return string.Equals(CountEngine.VariantKeyOf(light.Code, light.Label ?? "", null, null), _vkFrom, StringComparison.Ordinal);
            return false;
        }

        /// <summary>
        /// Picking a look also picks its item. Without repaint the caller is expected to paint, as
        /// BuildLooks does.
        /// </summary>
        void PickLook(BlockDef def, PlantCardPickerWindow.Look l, bool repaint)
        {
            _pickId = def.Id;
            _pickLook = l;
            _pickVk = l.Key ?? "";
            _pickLight = l.Tag as LightVariant;
            if (repaint) { BuildLooks(); PaintFoot(); }
        }

        string OwnSymbolName(BlockDef def)
        {
            try
            {
                var job = Db.BlockJobFirst(def.Id);
                var symbolId = job != null ? job.SymbolId : def.SymbolId;
                var sym = string.IsNullOrEmpty(symbolId) ? null : Db.GetCategorySymbol(symbolId);
                return sym == null ? "" : sym.Name ?? "";
            }
            catch { return ""; }
        }

        string ShelfName(BlockDef def)
        {
            var cat = _cats.FirstOrDefault(x => x != null && x.Id == def.CategoryId);
            return cat == null ? "" : cat.Name ?? "";
        }

        List<CategorySymbol> Shelf(BlockDef def, bool hatches)
        {
            // Cached per category and kind; a failed read is noted and an empty shelf is cached.
            var key = def.CategoryId + (hatches ? "|h" : "|b");
            List<CategorySymbol> shelf;
            if (_catSyms.TryGetValue(key, out shelf)) return shelf;
            try { shelf = ShelfRead(def, hatches) ?? new List<CategorySymbol>(); }
            catch (Exception ex)
            {
                Fault.Note("ChangeItemWindow — the shelf's symbols were not read", ex);
                shelf = new List<CategorySymbol>();
            }
            _catSyms[key] = shelf;
            return shelf;
        }

        // The last tile: the whole picker, over the shelf and the softscape symbols.
        UIElement AllSymbolsTile(BlockDef def, bool hatches)
        {
            var face = new Border
            {
                Width = 150, Height = 104, BorderBrush = Hn.Br(this, "HnEdge2"), BorderThickness = new Thickness(1),
                Background = Hn.Br(this, "HnShot"),
                Child = new TextBlock
                {
                    Text = hatches ? "All Hatches…" : "All Symbols…", FontSize = 12,
                    Foreground = Hn.Br(this, "HnSelEdge"), HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                },
            };
            // The picker offers the shelf first, then the softscape root's symbols of the same
            // kind, with none repeated.
            return Tile(face, "More", "", "The whole picker", "", false, false, () =>
            {
                try
                {
                    var offered = new List<CategorySymbol>(Shelf(def, hatches));
                    var soft = SoftRootId();
                    if (soft != null)
                    {
                        foreach (var s in Db.GetCategorySymbols(soft))
                            if ((hatches ? s.IsHatch : !s.IsHatch && !s.IsLinear) && !offered.Any(o => o.Id == s.Id))
                                offered.Add(s);
                    }
                    // Hatches under softscape go to the plant hatch choice, which also keeps its
                    // look for ChosenHatchLook.
                    if (hatches && PlantHatchPick.UnderSoftscape(def.CategoryId, _cats))
                    {
                        var choice = PlantHatchPick.Ask(this, def, _cats, offered, null, null, "Plant Hatch", null);
                        if (choice == null || choice.Symbol == null) return;
                        _symbolByHand = true;
                        KeepSymbol = false;
                        ChosenSymbol = choice.Symbol;
                        _hatchLook = choice;
                        BuildLooks();
                        PaintFoot();
                        return;
                    }
                    // Without a softscape root, soft is null and the shelves are the categories
                    // with no parent.
                    var shelves = _cats.Where(c => c != null && c.ParentId == soft).ToList();
                    var picker = new SymbolPickerWindow(def, _cats,
                        hatches ? offered : offered.Where(x => x != null && !x.IsHatch).ToList(),
                        null, shelves, false, null, hatches ? "hatch" : null, null, null, null, null,
                        hatches ? "hatch" : "block");
                    try { picker.Owner = this; } catch { }
                    if (picker.ShowDialog() != true || picker.Chosen == null) return;
                    // A picked symbol of the other kind is refused in amber and leaves the choice
                    // as it was.
                    if (picker.Chosen.IsHatch != hatches)
                    {
                        Say(picker.Chosen.Name + " is a " + (picker.Chosen.IsHatch ? "hatch" : "block") + ": these are "
                            + (hatches ? "areas" : "blocks") + ".", true);
                        return;
                    }
                    _symbolByHand = true;
                    KeepSymbol = false;
                    ChosenSymbol = picker.Chosen;
                    BuildLooks();
                    PaintFoot();
                }
                catch (Exception ex) { Fault.Note("ChangeItemWindow — All Symbols did not open", ex); }
            });
        }

        string SoftRootId()
        {
            // Found by its name "Softscape" among the roots, without regard to case; null when
            // there is none.
            var root = _cats.FirstOrDefault(c => c != null && string.IsNullOrEmpty(c.ParentId)
                && string.Equals(c.Name, "Softscape", StringComparison.OrdinalIgnoreCase));
            return root == null ? null : root.Id;
        }

        static string Unit()
        {
            // Returns the cached unit, else resolves it once; an empty or failed result reads
            // "mm".
            if (_unit != null) return _unit;
            try { _unit = SizeCardWindow.ResolveUnit(); } catch { _unit = null; }
            return !string.IsNullOrEmpty(_unit) ? _unit : "mm";
        }

        UIElement PicOf(string path)
        {
            try
            {
                // A missing or unreadable file shows waiting words instead of an image.
                if (!string.IsNullOrEmpty(path) && File.Exists(path))
                    return new Image { Source = ImageCache.Get(path, 300), Stretch = Stretch.Uniform };
            }
            catch (Exception ex) { Fault.Note("ChangeItemWindow — a picture did not load", ex); }
            return new TextBlock
            {
                Text = "Picture on its way", FontSize = 10.5, Foreground = Hn.Br(this, "HnInk3"),
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            };
        }

        UIElement Tile(UIElement picture, string code, string placed, string line1, string line2, bool sel, bool dim, Action pick)
        {
            // A 150-wide Border is used as the frame, as the all-symbols face is; anything else is
            // wrapped in a fresh clipped frame.
            var frame = picture as Border;
            if (frame == null || frame.Width != 150)
            {
                frame = new Border
                {
                    BorderBrush = Hn.Br(this, "HnEdge2"), BorderThickness = new Thickness(1), Width = 150, Height = 104,
                    Background = Hn.Br(this, "HnShot"), Child = picture, ClipToBounds = true,
                };
            }
            var codeRow = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };
            var placedText = new TextBlock
            {
                Text = placed ?? "", FontSize = 10.5, VerticalAlignment = VerticalAlignment.Center,
                Foreground = Hn.Br(this, sel ? "HnSelDim" : "HnInk3"),
            };
            DockPanel.SetDock(placedText, Dock.Right);
            codeRow.Children.Add(placedText);
            codeRow.Children.Add(new TextBlock
            {
                Text = code ?? "", FontFamily = new FontFamily("Consolas"), FontSize = 12, FontWeight = FontWeights.SemiBold,
                Foreground = Hn.Br(this, sel ? "HnSelInk" : "HnInk"), TextTrimming = TextTrimming.CharacterEllipsis,
            });
            var stack = new StackPanel();
            stack.Children.Add(frame);
            stack.Children.Add(codeRow);
            stack.Children.Add(new TextBlock
            {
                Text = line1 ?? "", FontSize = 11, TextTrimming = TextTrimming.CharacterEllipsis,
                Foreground = Hn.Br(this, sel ? "HnSelInk" : "HnInk2"),
            });
            stack.Children.Add(new TextBlock
            {
                Text = line2 ?? "", FontSize = 10.5, TextTrimming = TextTrimming.CharacterEllipsis,
                Foreground = Hn.Br(this, dim ? "HnAmber" : sel ? "HnSelDim" : "HnInk3"),
            });
            // A tile with no pick shows the No cursor when dimmed, else the arrow.
            var card = new Border
            {
                Width = 170, Margin = new Thickness(0, 0, 8, 8), Padding = new Thickness(9), Child = stack,
                Cursor = pick != null ? Cursors.Hand : dim ? Cursors.No : Cursors.Arrow,
                Background = Hn.Br(this, sel ? "HnSel" : "HnSunken"), BorderBrush = Hn.Br(this, sel ? "HnSelEdge" : "HnEdge"),
                BorderThickness = new Thickness(1), Opacity = dim ? 0.45 : 1,
            };
            if (pick != null)
            {
                // A click picks; a double click also goes when Go is enabled.
                card.MouseLeftButtonDown += (s, e) =>
                {
                    e.Handled = true;
                    pick();
                    if (e.ClickCount >= 2 && BtnGo.IsEnabled) Go();
                };
            }
            return card;
        }

        // Pictures still being made: the looks are built again until the queue is empty.
        void WaitForTiles()
        {
            // One pump at a time, and none once settled.
            if (_tilePump != null || _tilesSettled) return;
            _tilePump = new LazyFill.Pump(() =>
            {
                // When no pictures are pending the pump stops and settles, but the looks are still
                // built one last time with the finished pictures.
                if (ThumbQueue.Pending == 0) { StopTiles(); _tilesSettled = true; }
                BuildLooks();
            });
        }

        void StopTiles()
        {
            if (_tilePump == null) return;
            _tilePump.Dispose();
            _tilePump = null;
        }

        protected override void OnClosed(EventArgs e)
        {
            // The pump is stopped so it no longer builds the looks of a closed window.
            StopTiles();
            base.OnClosed(e);
        }

        void PaintSymbol()
        {
            // The panel shows when the pick has a keep choice, or while waiting for a pick in a
            // non-split kind not drawn as hatch.
            if (SymPanel == null) return;
            if (AssignMode) { PaintAssignSymbol(); return; }
            var def = Picked();
            var kind = KindOfPicked();
            bool hasChoice = def != null && ChoiceApplies() && ChangeItemKinds.HasKeepChoice(kind, DrawnAs);
            bool waiting = def == null && !Splits() && DrawnAs != "hatch";
            if (!hasChoice && !waiting) { SymPanel.Visibility = Visibility.Collapsed; return; }
            SymPanel.Visibility = Visibility.Visible;
            bool applies = hasChoice;
            var name = def != null ? def.Name : "the item";
            bool pickHatch = kind == "pick-hatch";
            var refusal = def != null ? KindRefusal() : null;
            SymHead.Text = refusal ?? (applies ? "How They Draw After" : "How They Draw After: pick an item first");
            SymHead.Foreground = Hn.Br(this, refusal != null ? "HnAmber" : "HnInk2");
            KeepOpt.IsEnabled = SwapOpt.IsEnabled = applies && refusal == null;
            KeepOpt.Opacity = SwapOpt.Opacity = applies && refusal == null ? 1 : 0.45;
            // A keep refusal counts except for pick-hatch, and it always forces keep off.
            bool refused = !string.IsNullOrEmpty(KeepRefusal) && !pickHatch;
            if (refused && KeepSymbol) KeepSymbol = false;
            KeepOpt.Cursor = refused ? Cursors.No : Cursors.Hand;
            KeepTitle.Text = ChangeItemKinds.KeepTitle(kind);
            KeepTitle.Foreground = Hn.Br(this, refused ? "HnInkOff" : KeepSymbol ? "HnSelInk" : "HnInk");
            // It replaces a symbol only when the item already has its own look.
            bool replaces = applies && PickedHasSymbol();
            KeepSub.Text = pickHatch ? "  they keep their pattern"
                : replaces ? "  it replaces its symbol on this project"
                : "  it becomes its " + ItsLook(def, "symbol") + " on this project";
            KeepOpt.ToolTip = pickHatch
                ? "The areas keep the hatch they wear; " + name + " takes no hatch of its own."
                : replaces
                ? "The block they wear replaces " + name + "’s symbol on this project: every later placement uses it."
                : "The block they wear becomes " + name + "’s symbol on this project. Nothing is redrawn.";
            KeepSub.Foreground = Hn.Br(this, refused ? "HnInkOff" : KeepSymbol ? "HnSelDim" : "HnInk3");
            KeepOpt.Background = Hn.Br(this, KeepSymbol && !refused ? "HnSel" : "HnSunken");
            KeepDot.Fill = KeepSymbol && !refused ? Hn.Br(this, "HnSelEdge") : Brushes.Transparent;
            KeepWhy.Text = refused ? KeepRefusal : "";
            KeepFix.Visibility = refused && OpenHealthRequested != null ? Visibility.Visible : Visibility.Collapsed;
            // The size tick is hidden when keep is refused or the pick is a hatch.
            SizeTick.Visibility = refused || pickHatch ? Visibility.Collapsed : Visibility.Visible;
            SizeTick.IsEnabled = applies && KeepSymbol;
            SwapTitle.Text = ChangeItemKinds.SwapTitle(kind);
            SwapOpt.Background = Hn.Br(this, KeepSymbol ? "HnSunken" : "HnSel");
            SwapTitle.Foreground = Hn.Br(this, KeepSymbol ? "HnInk" : "HnSelInk");
            SwapDot.Fill = !KeepSymbol ? Hn.Br(this, "HnSelEdge") : Brushes.Transparent;
            SwapSub.Foreground = Hn.Br(this, KeepSymbol ? "HnInk3" : "HnSelDim");
            SwapSub.Text = !applies ? ""
                : ChangeItemKinds.IsPicker(kind)
                    ? (ChosenSymbol != null ? "  " + ChosenSymbol.Name + ", redrawn with it" : "  pick one above")
                : "  the picture lit above; the tags follow";
        }

        void Pick(BlockDef def)
        {
            if (def == null) return;
            // Look and symbol state are cleared only for a different item, so picking the same
            // item again keeps its look.
            if (_pickId != def.Id)
            {
                _pickLook = null;
                _pickVk = "";
                _pickLight = null;
                ChosenSymbol = null;
            }
            _pickId = def.Id;
            // Assign mode sets its own defaults and builds at once.
            if (AssignMode) { AssignPicked(); Build(); return; }
            // Unless set by hand, the symbol choice starts on keep only for an item with no
            // symbol, and the hatch choice always starts on keep.
            if (!_symbolByHand && SymbolChoiceApplies()) KeepSymbol = StartsOnKeep(PickedHasSymbol());
            if (!_symbolByHand && HatchChoiceApplies()) KeepSymbol = StartsOnKeep(false);
            Build();
        }

        // What the pieces become, as the Go button and the foot say it.
        string PrimaryWhat(BlockDef def)
        {
            // Example: a look with code K2 gives "K2"; without a code, Line1 "Black" gives the
            // name plus " Black", and "As itself" gives the name alone.
            if (def == null) return "";
            if (!Splits() || _pickLook == null) return def.Name ?? "";
            if (!string.IsNullOrEmpty(_pickLook.Code)) return _pickLook.Code;
            return def.Name + (string.IsNullOrEmpty(_pickLook.Line1) || _pickLook.Line1 == "As itself" ? "" : " " + _pickLook.Line1);
        }

        void PaintFoot()
        {
            if (BtnGo == null || ItemHost == null) return;
            PaintCardLine();
            if (AssignMode) { PaintAssignFoot(); return; }
            var def = Picked();
            var kind = KindOfPicked();
            bool ready = !ChangeItemKinds.PicksALook(kind) || _pickLook != null;
            // Split kinds skip the kind refusal; the others must not be refused.
            bool can = def != null && ready && (Splits() || KindRefusal() == null);
            PaintSymbol();
            // A swap needs a symbol to draw with: the item's own, or a chosen one.
            bool needsSymbol = can && SymbolChoiceApplies() && !KeepSymbol && !PickedHasSymbol() && ChosenSymbol == null;
            bool needsHatch = can && HatchChoiceApplies() && !KeepSymbol && ChosenSymbol == null;
            bool go = can && !needsSymbol && !needsHatch;
            BtnGo.IsEnabled = go;
            Dot.Fill = Hn.Br(this, go ? "HnOk" : "HnInk3");
            var becomes = PrimaryWhat(def);
            // Example: changing 4 placed pieces to X while keeping over an existing symbol reads
            // "Change 4 to X · Replace Its Symbol".
            var count = _placedCount > 0 ? _placedCount + " " : "";
            bool replaces = can && SymbolChoiceApplies() && KeepSymbol && PickedHasSymbol();
            BtnGo.Content = def == null || !ready
                ? (_from == null ? "Name Them" : "Change")
                : (_from == null ? "Name " + count + "as " : "Change " + count + "to ") + becomes + (replaces ? " · Replace Its Symbol" : "");
            if (!can)
            {
                Foot.Text = def != null && !Splits() && KindRefusal() != null ? "Refused: " + KindRefusal()
                    : def != null && !ready ? "Pick the " + (kind == "codes" ? "code" : kind == "sizes" ? "size" : "variant") + " of " + def.Name + " on the right."
                    : _items.Count == 0 && FromLibraryRequested != null ? "Nothing of this kind on the project yet: From the Library… brings it in."
                    : "Pick the " + ChangeItemKinds.Noun(_domain) + " to change to." + (FromLibraryRequested != null ? " Not here? From the Library…" : "");
                return;
            }
            if (needsSymbol || needsHatch)
            {
                Foot.Text = "Pick " + def.Name + "’s " + (needsHatch ? "hatch" : "symbol") + " above, or keep the one they wear.";
                return;
            }
            // Who becomes: the placed count, else the placed words of the item being changed (with
            // its key in split kinds), else "They".
            var who = _from != null ? (_placedCount > 0 ? _placedCount.ToString() : Placed(_from, Splits() ? _vkFrom : null)) : "They";
            string tail;
            // The tail follows the kind; a keep in the symbol choice may add sizing to spread.
            if (kind == "variants") tail = ", same boundaries, its hatch restyled onto them";
            else if (kind == "codes") tail = " · cones redrawn";
            else if (kind == "sizes") tail = "";
            else if (kind == "hatch") tail = ", same areas, its hatch restyled onto them";
            else if (kind == "pick-hatch") tail = KeepSymbol ? ", they keep the hatch they wear" : ", drawn as " + ChosenSymbol.Name + " (its hatch on this project from now)";
            else if (!SymbolChoiceApplies()) tail = ", same areas";
            else if (KeepSymbol) tail = ", their block becomes its " + ItsLook(def, "symbol") + (SizeToSpread ? ", sized to its spread" : "");
            else if (kind == "pick-symbol") tail = ", drawn as " + (ChosenSymbol != null ? ChosenSymbol.Name : "its symbol") + " (its " + ItsLook(def, "symbol") + " on this project from now)";
            else tail = ", redrawn as its symbol";
            Foot.Text = who + " become " + becomes + tail + " · one Ctrl+Z, then save.";
        }

        void Say(string text, bool amber)
        {
            // Writes over the foot until the next PaintFoot; amber marks a refusal.
            if (Foot == null) return;
            Foot.Text = text ?? "";
            Dot.Fill = Hn.Br(this, amber ? "HnAmber" : "HnInk3");
        }

        void Go()
        {
            // The same gates that enable the button, checked again for Enter and double clicks.
            if (AssignMode) { GoAssign(); return; }
            var def = Picked();
            if (def == null) return;
            if (ChangeItemKinds.PicksALook(KindOfPicked()) && _pickLook == null) return;
            if (!Splits() && KindRefusal() != null) return;
            if (SymbolChoiceApplies() && KeepSymbol && !string.IsNullOrEmpty(KeepRefusal)) return;
            if (SymbolChoiceApplies() && !KeepSymbol && !PickedHasSymbol() && ChosenSymbol == null) return;
            if (HatchChoiceApplies() && !KeepSymbol && ChosenSymbol == null) return;
            // No choice, keeping, or an item with its own symbol all clear the chosen symbol.
            if (!ChoiceApplies() || KeepSymbol || PickedHasSymbol()) ChosenSymbol = null;
            Chosen = def;
            ChosenVk = _pickVk ?? "";
            ChosenLight = _pickLight;
            Hn.EndDialog(this, true);
        }

        void FromLibrary_Click(object sender, RoutedEventArgs e)
        {
            var arm = _from ?? (AssignMode ? AssignLibraryArm() : null);
            if (FromLibraryRequested == null || arm == null) return;
            BlockDef got = null;
            IsEnabled = false;
            try { got = FromLibraryRequested(arm); }
            catch (Exception ex)
            {
                Fault.Note("ChangeItemWindow — From the Library did not come back", ex);
                Say("The library did not open: " + ex.Message, true);
                return;
            }
            finally { IsEnabled = true; }
            try { Activate(); } catch { }
            if (got == null) { Say("Nothing was brought in from the library.", false); return; }
            ArriveFromLibrary(got);
        }

        // An item brought in from the library: listed first, marked new, and picked where it can be.
        public void ArriveFromLibrary(BlockDef got)
        {
            if (got == null) return;
            // The item being changed is refused back in non-split kinds.
            if (_from != null && string.Equals(got.Id, _from.Id, StringComparison.OrdinalIgnoreCase) && !Splits())
            {
                Say(got.Name + " is the item being changed — pick another one.", true);
                return;
            }
            // Marked new, moved first, its cached reads dropped and the placed counts read again.
            _newIds.Add(got.Id ?? "");
            _items = ChangeItemKinds.NewcomerFirst(_items, got, b => b.Id);
            _looks.Remove(got.Id ?? "");
            _own.Remove(got.Id ?? "");
            _kinds.Remove(got.Id ?? "");
            _placed = ItemLooks.PlacedByKey();
            // Clearing the find text starts the debounced build.
            if (!string.IsNullOrEmpty(Find.Text)) Find.Text = "";
            // A crossed arrival is listed but not picked, and the refusal is said.
            if (KindCrossed(got))
            {
                Build();
                Say(KindRefusalFor(got), true);
                return;
            }
            Pick(got);
        }

        string KindRefusalFor(BlockDef got)
        {
            // Example: "X joined this project, but it" followed by the crossed words.
            return got.Name + " joined this project, but it " + ChangeItemKinds.CrossedWords(DrawnAs, SymbolKindOf(got)) + ".";
        }

        void Go_Click(object sender, RoutedEventArgs e) { Go(); }

        void Cancel_Click(object sender, RoutedEventArgs e) { Hn.EndDialog(this, false); }

        void Find_Changed(object sender, TextChangedEventArgs e)
        {
            // The hint hides while there is text; Hidden keeps its space.
            if (FindHint != null)
                FindHint.Visibility = string.IsNullOrEmpty(Find.Text) ? Visibility.Visible : Visibility.Hidden;
            if (ItemHost == null) return;
            // The timer is made once; each change restarts it, so Build runs once after typing
            // pauses.
            if (_findTimer == null)
            {
                _findTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
                _findTimer.Tick += (s, a) => { _findTimer.Stop(); Build(); };
            }
            _findTimer.Stop();
            _findTimer.Start();
        }

        /// <summary>
        /// Each read of the database or drawing goes through a replaceable static delegate, with
        /// these defaults.
        /// </summary>
        internal static Func<BlockDef, bool> DrawAsPlantsRead = d => Core.Placing.DrawAs.Of(d.Id) == "plants";
        internal static Func<List<BlockDef>> JobItemsRead = () => Db.GetJobBlocks();
        internal static Func<string, BlockDef, object, Dictionary<string, KeyValuePair<double, string>>, List<PlantCardPickerWindow.Look>> LooksRead = ItemLooks.Of;
        internal static Func<BlockDef, string> OwnLookRead = OwnLookOf;
        internal static Func<BlockDef, string, string> OwnPictureRead = OwnPictureOf;
        internal static Func<BlockDef, bool, List<CategorySymbol>> ShelfRead = ShelfOf;
        internal static Func<BlockDef, string> PlacedKindRead = PlacedKindOf;
        internal static Func<BlockDef, List<Category>, string> CardKindRead = (d, c) => SuitePalette.PickerKind(d, c);

        /// <summary>
        /// Column settings for the face, the names and the count, in the order ItemRow passes them.
        /// </summary>
        static readonly Hn.Col[] Cols = { new Hn.Col("", 34), new Hn.Col("", 0, 1), new Hn.Col("", 118) };
    }
}
