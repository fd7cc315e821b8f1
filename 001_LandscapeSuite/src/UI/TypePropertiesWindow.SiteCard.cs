/*
 * Builds the site type's card window: the library shelf strip, the library editor's New Like This,
 * delete and save, the library state chip and its update, the rebuilt card body with its picture
 * column, and the head row. BuildLook redraws the whole body from CardNow() each time, and many
 * handlers here change a flag and call Build() again. The lazily made Frame draws the chips, tabs
 * and name controls. _draft holds the stored and typed values: saves write it out, and the library
 * update stages values into it. A few values are read once and kept: the library's rows, the
 * project's name and the head's tool buttons.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Kerbs;
using LandscapeSuite.Core.SiteElements;
using LandscapeSuite.Core.Types;
using LandscapeSuite.Data;

namespace LandscapeSuite.UI
{
    /// <summary>
    /// The card of a site type. It is opened as the library's editor, as the
    /// project's type, or as a placed type, and shows the type's picture, its
    /// head and its rows.
    /// </summary>
    public partial class TypePropertiesWindow : Window
    {
        /// <summary>The types on this type's library shelf: this one first, then the
        /// others of its category by name.</summary>
        private List<StripType> LibraryShelfTypes()
        {
            // The list is filled step by step, so if the library read fails part-way the types
            // gathered so far are still returned.
            var list = new List<StripType>();
            try
            {
                // This type always comes first, under its current shown name, which can be a typed
                // name not yet saved.
                list.Add(new StripType { Def = _def, Key = _vk, Name = ShownName() });
                // Siblings are the library blocks of the same category, minus this type's own id,
                // sorted by name ignoring case. A new type with an empty id excludes no sibling
                // this way.
                foreach (var d in Db.Library.Blocks()
                             .Where(b => b != null && b.CategoryId == _libCatId && b.Id != _def.Id)
                             .OrderBy(b => b.Name, StringComparer.OrdinalIgnoreCase))
                    list.Add(new StripType { Def = d, Key = _vk, Name = d.Name ?? "" });
            }
            catch (Exception ex)
            {
                Fault.Note("TypePropertiesWindow — the library shelf's types were not read", ex);
            }
            // On failure the list holds at least this type, so the shelf strip is never empty.
            return list;
        }

        /// <summary>
        /// Opens a new library type seeded with the draft's current values, with this window's
        /// owner as owner and the same shelf and save callback.
        /// </summary>
        private void LibraryLikeThis()
        {
            // An unsaved type with changes is saved or given back first; a saved
            // one opens the copy from what is on this card now.
            if (_draft.Changed)
            {
                // Only an unsaved type with changes is stopped. A saved type with changes still
                // goes on, and the copy takes the unsaved values.
                if (System.String.IsNullOrEmpty(_def.Id))
                {
                    Say("Save or give back the changes first: then New Like This… opens.", true);
                    return;
                }
            }
            // The last argument is passed as null. Failures are noted and also shown in the
            // footer.
            try { NewLibrary(Owner, _libCatId, _libSaved, _draft.Now(), null); }
            catch (System.Exception ex)
            {
                Fault.Note("TypePropertiesWindow — New Like This did not open", ex);
                Say("Could not open it: " + ex.Message, true);
            }
        }

        /// <summary>Deletes the library type after the one question; an unsaved
        /// type only closes.</summary>
        private void LibraryDelete()
        {
            // A type never saved has no library row, so there is nothing to delete and the window
            // just closes.
            if (string.IsNullOrEmpty(_def.Id))
            {
                Hn.CloseQuietly(this);
                return;
            }
            // Returns without doing anything when the question is answered with Keep It.
            if (!Ask.Act(this, "Delete From the Library", "Delete \"" + _def.Name + "\" from the library?",
                    "The type and its rows go from the library. Every project that took it keeps its own copy, and anything already drawn stays drawn.",
                    "Delete the Type", "Keep It", "This cannot be undone from here."))
                return;
            try
            {
                // The block is deleted first. The draft is then marked saved so closing does not
                // count as leaving unsaved changes.
                Db.DeleteBlock(_def.Id);
                _draft.Saved();
                // The library callback gets the deleted definition, so the library view can drop
                // it. A failure there is only noted, and the window still closes.
                try { if (_libSaved != null) _libSaved(_def); }
                catch (Exception ex) { Fault.Note("TypePropertiesWindow — the library did not follow the delete", ex); }
                Hn.CloseQuietly(this);
            }
            catch (Exception ex)
            {
                Fault.Note("TypePropertiesWindow — the library type was not deleted", ex);
                Say("Could not delete it: " + ex.Message, true);
            }
        }

        /// <summary>The library editor's save: a new type is created on its shelf,
        /// a renamed one is renamed, and the rows (without the name) are written.</summary>
        private void SaveLibrary()
        {
            // A null name becomes empty and spaces are trimmed, so " Ab " is saved as "Ab".
            var name = (ShownName() ?? "").Trim();
            // One character or none is refused: "A" stops here and nothing is written.
            if (name.Length < 2)
            {
                Say("Give it a name — it is what the library, the schedule and every tag call it.", true);
                return;
            }
            try
            {
                // An empty id means a type new to the library. It is created, and its id, shelf
                // and name are set on _def before the rows are written.
                if (string.IsNullOrEmpty(_def.Id))
                {
                    if (Db.BlockNameExists(_libCatId, name))
                    {
                        Say("There is already a \"" + name + "\" on that shelf.", true);
                        return;
                    }
                    var id = Db.CreateDataCard(_libCatId, name, "", "Site Elements".ToLowerInvariant(), null, null);
                    if (string.IsNullOrEmpty(id))
                    {
                        Say("The card could not be created.", true);
                        return;
                    }
                    // From here _def counts as saved, so a later save of the same window takes the
                    // rename branch.
                    _def.Id = id;
                    _def.CategoryId = _libCatId;
                    _def.Name = name;
                }
                else if (!string.Equals(name, _def.Name ?? "", StringComparison.Ordinal))
                {
                    // The duplicate check runs only when the name differs ordinally from the
                    // stored one, so saving under the same name skips it.
                    if (Db.BlockNameExists(_libCatId, name))
                    {
                        Say("There is already a \"" + name + "\" on that shelf.", true);
                        return;
                    }
                    // Only the name changes. Category, source path, description, units and the
                    // dynamic flag are written back as they are.
                    Db.UpdateBlock(_def.Id, _def.CategoryId, name, _def.SourceRelPath, _def.Description, _def.Units, _def.IsDynamic);
                    _def.Name = name;
                }
                // The name lives on the block, not among the rows, and "~coping_press" is also
                // left out. A draft value of null is written as "".
                var rows = _draft.Fields.Where(f => f != "type_name" && f != "~coping_press")
                    .Select(f => new KeyValuePair<string, string>(f, _draft.Draft(f) ?? "")).ToList();
                Db.SaveLibrarySiteVals(_def.Id, rows);
                // The draft is marked saved only after the rows are written. Any exception before
                // this leaves the draft changed and the window open.
                _draft.Saved();
                _savedOnce = true;
            }
            catch (Exception ex)
            {
                Fault.Note("TypePropertiesWindow.SaveLibrary", ex);
                Say("Not saved — " + (ex.Message ?? "").TrimEnd('.') + ".", true);
                return;
            }
            // The callback runs outside the save's try block, so its failure never reports the
            // type as not saved.
            try { if (_libSaved != null) _libSaved(_def); }
            catch (Exception ex) { Fault.Note("TypePropertiesWindow — the library did not follow the save", ex); }
            // The window closes only on a successful save. Every refusal above returns and keeps
            // it open.
            Close();
        }

        /// <summary>This type's row is brought up to what the library settled for
        /// it: the library's values are staged into the draft and the card rebuilds.
        /// </summary>
        internal void UpdateFromLibrary()
        {
            // Null means the type has no library origin, so there is nothing to follow.
            var rows = LibraryRowsOfType();
            if (rows == null) return;
            // SiteLibrary.Update compares the library rows with the draft's current values. Each
            // pair it returns is staged as a change, so it still needs a save.
            foreach (var pair in SiteLibrary.Update(rows, _draft.Now()))
                _draft.Stage(pair.Key, pair.Value);
            // The card is rebuilt so the rows and the state chip show the staged values.
            Build();
        }

        /// <summary>The library's rows of this type, read once. Null where the type
        /// did not come from the library.</summary>
        private System.Collections.Generic.Dictionary<string, string> LibraryRowsOfType()
        {
            // A cached result is returned as it is, including the empty dictionary kept after a
            // failed read.
            if (_libRows != null) return _libRows;
            // The "from_library" stored value links to the library type. Null is not cached, so a
            // type not from the library checks this each call.
            var from = _draft.Stored("from_library");
            if (System.String.IsNullOrEmpty(from)) return null;
            try { return _libRows = Db.Library.SiteVals(from); }
            catch (System.Exception ex)
            {
                Fault.Note("TypePropertiesWindow — the library's rows were not read for the state", ex);
                // A failed read is cached as empty rows, so it is not tried again while the window
                // is open.
                return _libRows = new System.Collections.Generic.Dictionary<string, string>();
            }
        }

        /// <summary>
        /// What the head's state chip says: null where the type is not of the
        /// shelf — a library editor and a placed type show no chip.
        /// </summary>
        internal bool? LibrarySame()
        {
            // The library editor itself (_lib) and a placed type (_thisOne set) get no chip.
            if (_lib || _thisOne != null) return null;
            var rows = LibraryRowsOfType();
            // True means the draft matches the library rows; Head inverts it to pass the chip an
            // "out of step" flag.
            return rows == null ? (bool?)null : SiteLibrary.Same(rows, _draft.Now());
        }

        // ____________________________________________________________- THE CARD

        private bool IsLook => _siteCard == "Wall" || _siteCard == "Fence" || _siteCard == "Gate"
                               || _siteCard == "Channel" || IsPlanter || !IsSite && !IsFlight && IsCoping;

        /// <summary>
        /// The frame is made once, on first use, with its light handler set then; later builds
        /// reuse it and call Clear().
        /// </summary>
        private CardFrame Frame
        {
            get
            {
                if (_frame == null)
                {
                    _frame = new CardFrame(this);
                    _frame.OnLight = LitNow;
                }
                return _frame;
            }
        }

        internal IEnumerable<CardRow> LookRows => _lookRows.Values;

        internal CardPictureView LookPicture => _picView;

        /// <summary>
        /// Empty until PictureColumn has made the guide line. Otherwise it is the plain text
        /// currently shown under the picture.
        /// </summary>
        internal string GuideWords => _guideLine == null
            ? ""
            : new System.Windows.Documents.TextRange(_guideLine.ContentStart, _guideLine.ContentEnd).Text;

        internal void LightRow(string key) => Light(key);

        /// <summary>
        /// Rebuilds the whole card from CardNow(). It returns with nothing changed when there is no
        /// card.
        /// </summary>
        private void BuildLook()
        {
            var card = CardNow();
            if (card == null) return;
            _lookCard = card;
            // The first set coping of a wall is kept in _lastCoping, and later builds do not
            // replace it.
            if (_lastCoping == null && card is WallCard lw && lw.CopingPart.Set) _lastCoping = lw.CopingPart;
            // The scroll position is read before the right side is emptied, and put back after
            // layout further down.
            var keep = RightScroll.VerticalOffset;
            var code = Code(_vk) ?? "";

            ToolBar.Visibility = Visibility.Collapsed;   // the bar's tools move INTO the head
            LookHead.Visibility = Visibility.Visible;
            BodyGrid.Margin = new Thickness(0);
            if (BodyGrid.ColumnDefinitions.Count > 0)
                BodyGrid.ColumnDefinitions[0].Width = new GridLength(342);
            LeftHost.Margin = new Thickness(0);
            LeftHost.Background = B("HnPicture");
            RightScroll.Padding = new Thickness(8);
            RightScroll.Background = B("HnSunken");
            FootLine.MaxWidth = 520;
            CancelBtn.MinWidth = 90; SaveBtn.MinWidth = 110; SaveBtn.Width = 110;
            // The code comes before the name, with one space between, only when there is a code. A
            // coping shows its definition name; other cards go through SiteDoors.NameOf.
            NameText.Text = (code.Length == 0 ? "" : code + " ") +
                (card is CopingCard ? _def.Name : SiteDoors.NameOf(_def.Name, card.Stored("type_name"), _vk));

            Head(card, code);
            LeftHost.Children.Clear();
            RightHost.Children.Clear();
            // All hosts, the frame and the row index are emptied so a rebuild does not stack a
            // second copy.
            Frame.Clear();
            _lookRows.Clear();

            LeftHost.Children.Add(PictureColumn(card));
            if (_thisOne != null) { try { var tb = _thisOne.Build(); tb.Margin = new Thickness(0, 0, 0, 7); RightHost.Children.Add(tb); } catch (System.Exception ex) { Fault.Note("TypePropertiesWindow — This One is not shown", ex); } }
            // Rows are indexed by field for LookRows and highlighting. A later row with the same
            // field replaces an earlier one, and rows with no field are skipped.
            foreach (var g in card.Groups())
                foreach (var r in g.Rows)
                    if (!System.String.IsNullOrEmpty(r.Field)) _lookRows[r.Field] = r;
            // The warnings of every group are placed together above the groups, each 7 units
            // apart.
            foreach (var k in card.Groups().SelectMany(g => g.Warnings).ToList())
            {
                var w = Hn.Warn(this, k, "warn", null, null); w.Margin = new Thickness(0, 0, 0, 7); RightHost.Children.Add(w);
            }
            foreach (var g in card.Groups()) RightHost.Children.Add(LookGroup(card, g));
            // The worked group is shown only outside the library editor.
            if (!_lib) RightHost.Children.Add(WorkedGroup(card));

            // The handler is taken off and put back on, so repeated builds leave exactly one
            // subscription.
            RightScroll.MouseLeave -= RightLeave;
            RightScroll.MouseLeave += RightLeave;
            // The sticky highlight is applied again to the new rows.
            Light(_sticky);
            FootLook();
            // The scroll is restored at Loaded priority, after the new content has been laid out.
            // Any failure there is ignored.
            Dispatcher.BeginInvoke((Action)(() => { try { RightScroll.ScrollToVerticalOffset(keep); } catch { } }),
                System.Windows.Threading.DispatcherPriority.Loaded);
        }

        /// <summary>
        /// When the mouse leaves the row panel, the highlight goes back to the sticky row.
        /// </summary>
        private void RightLeave(object s, System.Windows.Input.MouseEventArgs e) => Light(_sticky);

        /// <summary>The picture column: the Section/Plan tabs, the picture's title
        /// and note, the picture, the guide line under it, and the shelf strip.</summary>
        private System.Windows.UIElement PictureColumn(SiteCard card)
        {
            // Order from the top: tabs, title, note, picture, guide line, shelf strip.
            var col = new StackPanel { Margin = new Thickness(10, 7, 10, 6) };
            // Changing tabs flips _plan and rebuilds the whole card, not only the picture.
            col.Children.Add(Frame.Tabs(new[] { "Section", "Plan" }, _plan ? "Plan" : "Section",
                t => { _plan = t == "Plan"; Build(); }));
            var p = PictureOf(card);
            col.Children.Add(new TextBlock { Text = p.Title, FontSize = 13, FontWeight = System.Windows.FontWeights.SemiBold, Foreground = B("HnLitInk"), TextTrimming = System.Windows.TextTrimming.CharacterEllipsis });
            col.Children.Add(new TextBlock { Text = p.Note, FontSize = 11.5, Height = 16, Foreground = B("HnInk2"), TextTrimming = System.Windows.TextTrimming.CharacterEllipsis, ToolTip = p.Note });
            // A new picture view is made on each build, and LookPicture returns it.
            _picView = new CardPictureView(p, SitePicW, SitePicH, 0.8944444444444445) { HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Background = B("HnShot") };
            col.Children.Add(_picView);
            _guideLine = new TextBlock { FontSize = 12, LineHeight = 17, TextWrapping = TextWrapping.Wrap, Foreground = B("HnInk2") };
            // The guide line sits in a fixed 62-unit box that clips, so a long guide is cut off
            // rather than pushing the shelf strip down.
            col.Children.Add(new Border { Height = 62, BorderBrush = B("HnPicEdge"), BorderThickness = new Thickness(0, 1, 0, 0),
                Padding = new Thickness(0, 5, 0, 6), ClipToBounds = true, Child = _guideLine });
            col.Children.Add(ShelfStrip());
            return new Border { Background = B("HnPicture"), BorderBrush = B("HnEdge"), BorderThickness = new Thickness(0, 0, 1, 0), Child = col };
        }

        /// <summary>The card's picture for its family, in section or plan.</summary>
        private CardPic PictureOf(SiteCard card)
        {
            // Each card family has its own drawer. A failed drawing is noted and returned as a
            // picture whose title holds the error, so the card still opens.
            if (card is CopingCard coping)
            {
                try { return CopingPicture.Of(coping.Spec, _def.Name, _plan, CopingWallDpc(), PlanRadius()); }
                catch (System.Exception ex) { Fault.Note("TypePropertiesWindow — the coping's picture was not drawn", ex); return new CardPic { Title = "The picture could not be drawn: " + ex.Message }; }
            }
            if (card is GateCard gt)
            {
                try { return GatePicture.Of(gt, _plan); }
                catch (System.Exception ex) { Fault.Note("TypePropertiesWindow — the gate's picture was not drawn", ex); return new CardPic { Title = "The picture could not be drawn: " + ex.Message }; }
            }
            if (card is FenceCard fc)
            {
                try { return FencePicture.Of(fc, _plan); }
                catch (System.Exception ex) { Fault.Note("TypePropertiesWindow — the fence's picture was not drawn", ex); return new CardPic { Title = "The picture could not be drawn: " + ex.Message }; }
            }
            if (card is ChannelCard ch)
            {
                try { return ChannelPicture.Of(ch, _plan); }
                catch (System.Exception ex) { Fault.Note("TypePropertiesWindow — the channel's picture was not drawn", ex); return new CardPic { Title = "The picture could not be drawn: " + ex.Message }; }
            }
            if (card is PlanterCard pl)
            {
                try { return PlanterPicture.Of(pl, _plan, new PlanterPicture.Looks { Coping = PartLook(pl.CopingPart), Clad = PartLook(pl.Clad), Tree = PartWords(pl.Tree) }); }
                catch (System.Exception ex) { Fault.Note("TypePropertiesWindow — the planter's picture was not drawn", ex); return new CardPic { Title = "The picture could not be drawn: " + ex.Message }; }
            }
            // A card of none of these families gets an empty picture.
            if (!(card is WallCard wall)) return new CardPic();
            try { return WallPicture.Of(wall, _plan, new WallPicture.Looks { CladA = PartLook(wall.CladA), CladB = PartLook(wall.CladB), Coping = PartLook(wall.CopingPart), SeatTop = PartLook(wall.SeatTop) }); }
            catch (System.Exception ex) { Fault.Note("TypePropertiesWindow — the wall's picture was not drawn", ex); return new CardPic { Title = "The picture could not be drawn: " + ex.Message }; }
        }

        /// <summary>A part's label: its item's name and the last piece of its
        /// variant key. Empty where no part is set.</summary>
        private static string PartLook(RunPart p)
        {
            // An unset or missing part gives "", and so does any exception below.
            if (p == null || !p.Set) return "";
            try
            {
                var job = Db.BlockJobFirst(p.ItemId);
                // Only the last piece of the split variant key is kept.
                CountEngine.SplitVariantKey(p.VariantKey ?? "", out _, out _, out _, out var gp);
                // Item name, then that piece; for example "Brick" and "Red" give "Brick Red". With
                // no item the leading space is trimmed, giving "Red".
                return ((job == null ? "" : job.Name) + " " + gp).Trim();
            }
            catch { return ""; }
        }

        /// <summary>
        /// Like PartLook, but it returns "" when the item is missing. It adds " · " and the variant
        /// code only when VariantCode.Of gives one.
        /// </summary>
        private static string PartWords(RunPart p)
        {
            if (p == null || !p.Set) return "";
            try
            {
                var job = Db.BlockJobFirst(p.ItemId);
                if (job == null) return "";
                var code = VariantCode.Of(job, p.VariantKey);
                return job.Name + (string.IsNullOrEmpty(code) ? "" : " · " + code);
            }
            catch { return ""; }
        }

        // ____________________________________________________________- THE WINDOW'S HEAD
        // The head: the bar's tools, the kind chip and the library state chip on
        // the right; the tier chip, the code chip, the name and the type's
        // summary on the left.

        internal CardTier Tier => _lib ? CardTier.Library : (_thisOne == null ? CardTier.Project : CardTier.Placed);

        /// <summary>Where the tier chip says the type sits: the placed type's place,
        /// otherwise the current project's name (or its code), read once.</summary>
        private string TierWhere()
        {
            // A placed type names where it is placed; the other tiers name the current project.
            if (Tier == CardTier.Placed) return _placedIn ?? "";
            // The project word is read once. A failure is cached as "", so it is not retried.
            if (_projectWord == null)
            {
                try
                {
                    var project = Db.GetCurrentProject();
                    // The project's name is used first, and its code only when the name is empty.
                    _projectWord = project == null ? "" : (string.IsNullOrEmpty(project.Name) ? project.Code ?? "" : project.Name);
                }
                catch (Exception ex)
                {
                    Fault.Note("TypePropertiesWindow — the project's name was not read for the tier chip", ex);
                    _projectWord = "";
                }
            }
            return _projectWord;
        }

        /// <summary>
        /// The name as stored, ignoring anything typed since.
        /// </summary>
        private string SavedName()
        {
            return SiteDoors.NameOf(_def.Name, _draft.Stored("type_name"), _vk);
        }

        /// <summary>The current name, as typed or as stored.</summary>
        private string ShownName()
        {
            // A typed name wins only when the field is marked typed, so a typed empty value still
            // counts.
            return SiteDoors.NameOf(_def.Name, _draft.IsTyped("type_name") ? _draft.Draft("type_name") : _draft.Stored("type_name"), _vk);
        }

        /// <summary>
        /// Rebuilds the head: the action cluster docked right, then the identity row.
        /// </summary>
        private void Head(SiteCard card, string code)
        {
            // The toolbar's buttons are taken once, on the first build. Later builds move the same
            // elements again.
            if (_headTools == null)
            {
                // The bar's own buttons MOVE, never clone — a loaded control
                // belongs to one parent at a time.
                _headTools = ToolHost.Children.Cast<UIElement>().ToList();
                ToolHost.Children.Clear();
            }
            LookHeadHost.Children.Clear();

            // The action cluster: the bar's buttons, then the kind chip on the far right.
            var actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = System.Windows.VerticalAlignment.Center };
            // Each button is first removed from its current panel, the last build's cluster or the
            // bar, because adding it to a second parent throws.
            foreach (var b in _headTools) { if (System.Windows.Media.VisualTreeHelper.GetParent(b) is System.Windows.Controls.Panel pp) pp.Children.Remove(b); actions.Children.Add(b); }
            var kindd = new Border {  Height = 20, Padding = new Thickness(7, 0, 7, 0), Margin = new Thickness(6, 0, 0, 0),
                Background = B("HnSunken"), BorderBrush = B("HnEdge2"), BorderThickness = new Thickness(1),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Child = new TextBlock { Text = KindText.Text, FontSize = 11.5, Foreground = B("HnInk"), VerticalAlignment = System.Windows.VerticalAlignment.Center },
                ToolTip = KindChip.ToolTip };
            // The kind chip copies KindText and KindChip's tooltip, and is left out in the library
            // editor.
            if (!_lib) actions.Children.Add(kindd);
            // A type of the shelf leads the action cluster with its state chip;
            // a library editor and a placed type wear none.
            var chipState = LibrarySame();
            // The state chip goes first in the cluster, and its action updates from the library.
            if (chipState.HasValue)
                actions.Children.Insert(0, Frame.LibraryState(!chipState.Value, UpdateFromLibrary));
            System.Windows.Controls.DockPanel.SetDock(actions, System.Windows.Controls.Dock.Right);
            LookHeadHost.Children.Add(actions);

            // The identity row: tier, code, name, and the summary.
            var nrow = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = System.Windows.VerticalAlignment.Center };
            // The tier chip shows the tier and TierWhere(); the code chip appears only when there
            // is a code.
            nrow.Children.Add(Frame.TierChip(Tier, TierWhere()));
            if (code.Length > 0) nrow.Children.Add(Frame.CodeChip(code));
            var wall = card as CopingCard;
            _nameBox = null;
            // _nameBox is cleared above and set only on the editing branch.
            if (wall != null)
                // There is no name to write on a coping: it is renamed through Rename….
                nrow.Children.Add(Frame.NameTitle(_def.Name + " · " + CopingVals.WeatherWord(wall.Spec.Weather),
                    null, "The coping's name and its weathering: Rename… changes its name (codes, runs and tags follow).",
                    RenamePressed));
            else if (_focusName)
            {
                // The default name is worked out with no typed name. Typing exactly that default
                // stores "", so the default is not written as a name.
                var fallback = SiteDoors.NameOf(_def.Name, "", _vk);
                TextBox nb = null;
                // nb is filled by the out argument. The text handler checks for null because it
                // can run before NameEditor returns.
                nrow.Children.Add(Frame.NameEditor(ShownName(), SavedName(),
                    t => { var v = (t ?? "").Trim(); SiteCards.WordsInto(_draft, "type_name", v == fallback ? "" : v);
                           // Amber marks a shown name that differs from the saved one. The footer
                           // is refreshed on each keystroke.
                           if (nb != null) nb.Foreground = System.String.Equals(ShownName(), SavedName(), System.StringComparison.Ordinal) ? B("HnSelInk") : B("HnAmber"); FootLook(); },
                    () => { if (!_focusName) return; _focusName = false; Dispatcher.BeginInvoke((Action)(() => { try { if (IsLoaded) Build(); } catch (System.Exception ex) { Fault.Note("TypePropertiesWindow — the name did not close", ex); } })); },
                    out nb));
                // The tooltip and focus are set on the new box. Focus and select-all wait until
                // Input priority, once the box is in the tree.
                nb.ToolTip = SiteDoors.NameTip(_def.Name);
                _nameBox = nb;
                Dispatcher.BeginInvoke((Action)(() => { try { nb.Focus(); nb.SelectAll(); } catch { } }),
                    System.Windows.Threading.DispatcherPriority.Input);
            }
            else
            {
                // When not editing, the saved name is passed as the second argument only if a name
                // was typed, so the title can show both.
                var typed = _draft.IsTyped("type_name");
                // Clicking the title sets _focusName and rebuilds, which opens the editing branch
                // above.
                nrow.Children.Add(Frame.NameTitle(ShownName(), typed ? SavedName() : null, SiteDoors.NameTip(_def.Name),
                    () => { _focusName = true; Build(); }));
            }
            // The summary: a wall, a channel and a planter say their build and size.
            var wallHed = card as WallCard;
            // A wall's summary is its build word and thickness × height with units. Any other card
            // starts from its own Summary.
            var headWhat = wallHed == null ? card.Summary
                : SiteVals.Word(WallVals.Builds, WallVals.BuildWords, wallHed.BuiltOf) + " · "
                  + MadeUnits.Box(wallHed.T) + " × " + MadeUnits.Box(wallHed.H) + " " + MadeUnits.Word();
            // Channel and planter replace that summary: a channel gives its load with width ×
            // depth, and a planter gives its build word with its size × height.
            if (card is ChannelCard chan) headWhat = chan.Load + " · " + MadeUnits.Box(chan.W) + " × " + MadeUnits.Box(chan.D);
            if (card is PlanterCard pt) headWhat = SiteVals.Word(PlanterVals.Builds, PlanterVals.BuildWords, pt.BuiltOf) + " · " + pt.SizeSaid + " × " + MadeUnits.Box(pt.H);
            // The summary is added last on the identity row.
            nrow.Children.Add(Frame.What(headWhat, 150));
            LookHeadHost.Children.Add(nrow);
        }
    }
}
