/*
 * Builds the plain library-style card inside the card sheet window and saves or syncs a project's
 * copy of a block. Scroll offsets are remembered by key across rebuilds: CaptureScrolls must run
 * before the panels are torn down and RestoreScrolls after they are rebuilt. BuildCardBody chooses
 * which groups go into LeftHost and RefBody, and the photo actions edit the shared _cPhotos list
 * and the _cPhoto index, mark the card touched and call BuildRefBody to redraw. SaveJobCard writes
 * the project's copy, and AddToLibrary_Click and TakeLibrary_Click move values between that copy
 * and the library in each direction.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Types;
using LandscapeSuite.Data;
using LandscapeSuite.Drawing.Types;

namespace LandscapeSuite.UI
{
    public partial class CardSheetWindow
    {
        /// <summary>
        /// Registers a scroller under a key so CaptureScrolls can read its offset later; a null
        /// viewer or an empty key is ignored.
        /// </summary>
        void TrackScroll(ScrollViewer sv, string key)
        {
            if (sv == null || string.IsNullOrEmpty(key)) return;
            // Adding to the list, not a dictionary, lets the same key be registered more than
            // once; CaptureScrolls then keeps the offset of the last viewer listed under that key.
            _scrollers.Add(new KeyValuePair<string, ScrollViewer>(key, sv));
            double at;
            // An offset of zero is the default position anyway, so a handler is only attached when
            // there is somewhere to go; the scroll waits for Loaded because the viewer has no
            // extent to scroll before layout.
            if (_scrollAt.TryGetValue(key, out at) && at > 0)
                sv.Loaded += delegate { sv.ScrollToVerticalOffset(at); };
        }
        /// <summary>
        /// Copies every tracked offset into _scrollAt, then empties the tracked list, since the
        /// viewers it holds are about to be replaced by the rebuild.
        /// </summary>
        internal void CaptureScrolls()
        {
            try
            {
                foreach (var kv in _scrollers)
                    if (kv.Value != null) _scrollAt[kv.Key] = kv.Value.VerticalOffset;
                // The two fixed side panes are stored under the reserved keys "left" and "right",
                // so a tracked scroller must not use either key or it overwrites them.
                if (LeftScroll != null) _scrollAt["left"] = LeftScroll.VerticalOffset;
                if (RightScroll != null) _scrollAt["right"] = RightScroll.VerticalOffset;
            }
            catch (Exception x) { Fault.Note("CardSheetWindow — the scroll position was not kept", x); }
            // Clearing sits outside the try so a failed read still drops the stale viewers rather
            // than carrying them into the next rebuild.
            _scrollers.Clear();
        }
        internal void RestoreScrolls()
        {
            try
            {
                // Queued at Loaded priority so the offsets are applied after the rebuilt content
                // has been measured; applied earlier, ScrollToVerticalOffset would be clamped
                // against an empty extent.
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, (Action)(() =>
                {
                    try
                    {
                        double at;
                        if (LeftScroll != null && _scrollAt.TryGetValue("left", out at)) LeftScroll.ScrollToVerticalOffset(at);
                        if (RightScroll != null && _scrollAt.TryGetValue("right", out at)) RightScroll.ScrollToVerticalOffset(at);
                        // Only viewers registered by TrackScroll since the last CaptureScrolls are
                        // in this list, so these are the ones built by the current rebuild.
                        foreach (var kv in _scrollers)
                            if (kv.Value != null && _scrollAt.TryGetValue(kv.Key, out at)) kv.Value.ScrollToVerticalOffset(at);
                    }
                    catch (Exception x) { Fault.Note("CardSheetWindow — the scroll position was not restored", x); }
                }));
            }
            catch (Exception x) { Fault.Note("CardSheetWindow — the scroll restore was not queued", x); }
        }

        /// <summary>
        /// A failed lookup returns an empty list, so every caller simply iterates nothing and the
        /// card shows no spec fields instead of failing.
        /// </summary>
        List<CategoryField> CardFields()
        {
            try { return Db.GetCategoryFields(_def.CategoryId); }
            catch (Exception x) { Fault.Note("CardSheetWindow — the card shows no spec fields", x); return new List<CategoryField>(); }
        }

        /// <summary>
        /// Fills the card in a fixed order; each early return hands the whole body to a project
        /// layout, so nothing added after it appears for that kind of card.
        /// </summary>
        internal void BuildCardBody()
        {
            CardStateInit();
            if (LightProjectFrame) { LightProjectBody(); return; }
            if (HardProjectFrame) { HardProjectBody(); return; }
            // The photo comes before the furniture check, so a furniture project card still opens
            // with its photo group.
            CardPhoto();
            var proj = IsFurnitureProjectCard();
            if (proj) { FurnitureProjectBody(); return; }
            if (!_jobTier) // in a project the whereabouts isn't this block's to move
            {
                CardWhereItLives();
                CardAttributes();
            }
            // Only a Hardscape block opened inside a project gets the comparison with the library
            // and the variant list; in the library tier cardHf is always false.
            var cardHf = _jobTier && RootIs("Hardscape");
            if (cardHf) FurnSameAsLibrary();
            if (cardHf) CardVariants();
            CardDetails();
            if (_jobTier) RefBody.Children.Add(OwnGroup(null));       // what a project adds of its own
            if (_jobTier) CardSay("This project's copy. The library's own card is where the product itself is edited; the pictures and the fields here are this project's.", false);
        }

        /// <summary>
        /// Disables every FrameworkElement child of the panel and gives each the reason as a
        /// tooltip; children that are not FrameworkElements are left as they are.
        /// </summary>
        void LockGroup(Panel host, string why)
        {
            if (host == null) return;
            foreach (var k in host.Children)
                if (k is FrameworkElement fe) { fe.IsEnabled = false; fe.ToolTip = why; fe.Opacity = 0.75; }
        }

        // ---------- the photo, on the card ----------
        void CardPhoto()
        {
            // The photo group holds, top to bottom, the picture, the previous/next row when there
            // are two or more photos, the Paste/Browse/Remove buttons and the image search button.
            var host = new StackPanel();
            var img = new Border { Height = 130, Background = new SolidColorBrush(Color.FromRgb(27, 30, 28)),
                                   BorderBrush = B("HnEdge"), BorderThickness = new Thickness(0, 0, 0, 1) };
            // An out-of-range index, including -1 after the last photo is removed, is treated as
            // no picture.
            var photo = (_cPhoto >= 0 && _cPhoto < _cPhotos.Count) ? _cPhotos[_cPhoto] : null;
            bool painted = false;
            // A path whose file has gone missing skips decoding and drops to the amber "this photo
            // is missing" text below.
            if (!string.IsNullOrEmpty(photo) && File.Exists(photo))
                try
                {
                    var shot = ImageCache.Get(photo, 520);
                    // A null image from the cache is turned into an exception so it is noted
                    // through the same catch as a decoding failure.
                    if (shot == null) throw new Exception("the picture did not decode");
                    img.Child = new System.Windows.Controls.Image { Source = shot,
                                    Stretch = Stretch.Uniform, Margin = new Thickness(4) };
                    img.ToolTip = photo;
                    painted = true;
                }
                catch (Exception x) { Fault.Note("CardSheetWindow — the photo did not decode", x); }
            // The text tells apart a card with no photos at all from one whose chosen photo could
            // not be shown.
            if (!painted)
                img.Child = new TextBlock { Text = _cPhotos.Count == 0 ? "no photo yet" : "this photo is missing",
                                            FontSize = 11, Foreground = B(_cPhotos.Count == 0 ? "HnInk3" : "HnAmber"),
                                            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                                            VerticalAlignment = System.Windows.VerticalAlignment.Center };
            host.Children.Add(img);

            if (_cPhotos.Count > 1)
            {
                var nav = new DockPanel { Margin = new Thickness(8, 5, 8, 0) };
                // Adding Count before subtracting keeps the remainder non-negative: with 3 photos
                // at index 0, (0 + 3 - 1) % 3 = 2 wraps to the last photo.
                var prev = Hn.BtnSmall(this, "◀", delegate { _cPhoto = (_cPhoto + _cPhotos.Count - 1) % _cPhotos.Count; BuildRefBody(); });
                // Going forward from the last index wraps to the first: with 3 photos at index 2,
                // (2 + 1) % 3 = 0.
                var next = Hn.BtnSmall(this, "▶", delegate { _cPhoto = (_cPhoto + 1) % _cPhotos.Count; BuildRefBody(); });
                DockPanel.SetDock(prev, Dock.Left); DockPanel.SetDock(next, Dock.Right);
                nav.Children.Add(prev); nav.Children.Add(next);
                // The shown position is one-based, so index 0 of 3 reads "1 of 3"; the photo on
                // screen is the one saved as the card.
                nav.Children.Add(new TextBlock { Text = (_cPhoto + 1) + " of " + _cPhotos.Count + "  ·  this one is the card",
                                    FontSize = 10.5, Foreground = B("HnInk3"),
                                    TextAlignment = TextAlignment.Center, VerticalAlignment = VerticalAlignment.Center });
                host.Children.Add(nav);
            }

            var pics = new System.Windows.Controls.Primitives.UniformGrid { Columns = 3, Margin = new Thickness(8, 6, 8, 8) };
            pics.Children.Add(CardAct("Paste", "Paste the picture on the clipboard — in a browser, right-click an image and Copy image.", PastePhotoHere));
            pics.Children.Add(CardAct("Browse…", "Copy a picture from disk into the library.", BrowsePhotoHere));
            var rm = CardAct("Remove", "Take this picture off the card. The file stays on disk.", RemovePhotoHere);
            // Remove is disabled when the list is empty; RemovePhotoHere also checks the index
            // itself.
            rm.IsEnabled = _cPhotos.Count > 0;
            pics.Children.Add(rm);
            host.Children.Add(pics);

            var search = Hn.BtnSmall(this, "🔎  Image Search", delegate { Google_Click(null, null); });
            search.Margin = new Thickness(8, 0, 8, 8);
            search.ToolTip = "Search the web for this item, then copy an image and Paste.";
            host.Children.Add(search);

            // The group badge shows the photo count, or "none" when there are no photos, and its
            // folded state is remembered under the "photo" key.
            LeftHost.Children.Add(Hn.Group(this, "Photo", _cPhotos.Count == 0 ? "none" : _cPhotos.Count.ToString(),
                _cPhotos.Count == 0 ? null : "ok", host, false, Folded("photo"), s => Fold("photo", s)));
        }

        /// <summary>
        /// Makes a small button that stretches to fill its cell in the three-column grid, so the
        /// three actions are the same width.
        /// </summary>
        Button CardAct(string text, string tip, Action act)
        {
            var b = Hn.BtnSmall(this, text, act);
            b.Margin = new Thickness(2, 0, 2, 0);
            b.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
            b.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Center;
            b.ToolTip = tip;
            return b;
        }

        /// <summary>
        /// Works out the folder for new photos from the card's current category, _cCatId, so a
        /// category changed on the card but not yet saved already decides where a new photo goes.
        /// </summary>
        string PhotoFolder()
        {
            // The category's banner and subfolder ARE the destination: a child
            // category (Sidewalk, under Walks & Bridge) lands in its own
            // subfolder.
            string banner = "Misc", sub = "";
            try
            {
                foreach (var c in Db.GetCategoriesFlat())
                    if (c.Id == _cCatId)
                    {
                        // For a child category, banner becomes the parent's name and sub the
                        // child's; for a top-level category, banner is its own name and sub is
                        // empty, so Path.Combine stops at the banner folder.
                        sub = c.Name;
                        var anc = c.ParentId == null ? null
                                  : Db.GetCategoriesFlat().FirstOrDefault(p => p.Id == c.ParentId);
                        if (anc == null) { banner = c.Name; sub = ""; }
                        else banner = anc.Name;
                        // Category ids are matched once, so the loop stops at the first hit; an id
                        // that is not found leaves banner as "Misc" and sub empty.
                        break;
                    }
            }
            catch (Exception x) { Fault.Note("CardSheetWindow — the photo folder falls back to Misc", x); }
            // Domain is the key; the banner is only the fallback for an id not
            // in the seed (a user-made domain still lands somewhere sensible).
            var fallback = Path.Combine(Db.LibraryRoot, "Photos",
                                        BlockHarvester.Sanitize(banner), BlockHarvester.Sanitize(sub));
            // The domain of the category is tried first, and the banner name stands in when
            // DomainOf returns null; the sanitized path above is passed along as the fallback
            // folder.
            return LibraryHome.PhotoDir(LibraryHome.DomainOf(_cCatId) ?? banner, fallback);
        }

        /// <summary>
        /// Saves the clipboard image as a PNG in the photo folder and makes it the card's first
        /// photo; nothing reaches the database until the card is saved.
        /// </summary>
        void PastePhotoHere()
        {
            BitmapSource shot = null;
            try { shot = Clipboard.GetImage(); } catch (Exception x) { Fault.Note("CardSheetWindow — the clipboard did not give an image", x); }
            if (shot == null)
            {
                CardSay("No image on the clipboard — right-click a picture in the browser, "
                        + "choose \"Copy image\", then press Paste.", true);
                return;
            }
            try
            {
                var dir = PhotoFolder();
                string full;
                int n = 0;
                // Picks the first name not already on disk: "Name_paste.png", then
                // "Name_paste1.png", "Name_paste2.png" and so on, so an earlier paste is never
                // overwritten.
                do
                {
                    full = Path.Combine(dir, BlockHarvester.Sanitize(_cName) +
                                             (n == 0 ? "_paste" : "_paste" + n) + ".png");
                    n++;
                } while (File.Exists(full));
                // PhotoTarget gets the last word on the path, given the block id, the category and
                // the current photos, so the file may be written somewhere other than the name
                // just chosen.
                full = LibraryHome.PhotoTarget(_def == null ? null : _def.Id, _cCatId, _cPhotos, full);
                using (var fs = new FileStream(full, FileMode.Create))
                    new PngBitmapEncoder { Frames = { BitmapFrame.Create(shot) } }.Save(fs);
                // Inserting at index 0 and resetting _cPhoto makes the new picture the card one,
                // which SaveJobCard writes as the block's card photo.
                _cPhotos.Insert(0, full);
                _cPhoto = 0;
                CardTouched();
                BuildRefBody();
                CardSay("Pasted — Save writes it onto the card.", false);
            }
            catch (Exception x)
            {
                Fault.Note("CardSheetWindow — the pasted photo was not written", x);
                CardSay("Paste failed: " + x.Message, true);
            }
        }

        /// <summary>
        /// Copies a picked image into the library's photo folder under a fresh name and makes it
        /// the card photo, the same way a paste does.
        /// </summary>
        void BrowsePhotoHere()
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            { Filter = "Images (*.jpg;*.jpeg;*.png;*.gif;*.bmp)|*.jpg;*.jpeg;*.png;*.gif;*.bmp",
              Title = "Pick a reference photo" };
            DialogStart.At(dlg, DialogStart.Library(LibraryHome.Kind.Photos));
            try { var hwnd = new WindowInteropHelper(this).Handle; }
            catch { }
            if (dlg.ShowDialog() != true) return;
            try
            {
                var dir = PhotoFolder();
                var ext = Path.GetExtension(dlg.FileName).ToLowerInvariant();
                // ".jpeg" is shortened to ".jpg" so both spellings of the same format end up with
                // one extension in the library.
                if (ext == ".jpeg") ext = ".jpg";
                string full;
                int n = 0;
                // Same free-name search as for a paste, with a "_user" suffix and the picked
                // file's extension: "Name_user.jpg", then "Name_user1.jpg" and so on.
                do
                {
                    full = Path.Combine(dir, BlockHarvester.Sanitize(_cName) +
                                             (n == 0 ? "_user" : "_user" + n) + ext);
                    n++;
                } while (File.Exists(full));
                full = LibraryHome.PhotoTarget(_def == null ? null : _def.Id, _cCatId, _cPhotos, full);
                // File.Copy does not overwrite, so if PhotoTarget returns a path that already
                // exists the copy throws and the catch below reports it.
                File.Copy(dlg.FileName, full);
                _cPhotos.Insert(0, full);
                _cPhoto = 0;
                CardTouched();
                BuildRefBody();
                CardSay("Copied into the library — Save writes it onto the card.", false);
            }
            catch (Exception x)
            {
                Fault.Note("CardSheetWindow — the photo was not copied in", x);
                CardSay("Photo copy failed: " + x.Message, true);
            }
        }

        /// <summary>
        /// Removes only the entry from the card's list; the file on disk is left alone.
        /// </summary>
        void RemovePhotoHere()
        {
            if (_cPhoto < 0 || _cPhoto >= _cPhotos.Count) return;
            _cPhotos.RemoveAt(_cPhoto);
            // Removing the last entry moves the index back one: with 3 photos, removing index 2
            // leaves 2 and the index becomes 1; removing the only photo sets it to -1, which
            // CardPhoto shows as "no photo yet".
            if (_cPhoto >= _cPhotos.Count) _cPhoto = _cPhotos.Count - 1;
            CardTouched();
            BuildRefBody();
            CardSay("Taken off the card — the file itself is untouched.", false);
        }

        // ---------- where it lives ----------
        // Re-filing really moves the DWG on disk so the library folders keep
        // mirroring the category tree.
        void CardWhereItLives()
        {
            // Builds the category, file and units rows for a library card; BuildCardBody skips
            // this group inside a project.
            var t = new StackPanel();
            var g = Hn.Table(this, 82);

            var cats = new List<Category>();
            try { cats.AddRange(Db.GetCategoriesFlat()); }
            catch (Exception x) { Fault.Note("CardSheetWindow — the category list is empty", x); }
            var combo = new ComboBox { FontSize = 11.5, Height = 20 };
            int sel = 0, i = 0;
            // Lists top-level categories by Sort, each followed by its own children by Sort; a
            // category deeper than one level is not listed, so a card filed there opens with the
            // first entry selected.
            foreach (var root in cats.Where(c => c.ParentId == null).OrderBy(c => c.Sort))
            {
                combo.Items.Add(new CardCat { Id = root.Id, Text = root.Name });
                // i counts the combo entries in the order they are added, so sel is the index of
                // the entry whose id matches _cCatId.
                if (root.Id == _cCatId) sel = i;
                i++;
                foreach (var sub in cats.Where(c => c.ParentId == root.Id).OrderBy(c => c.Sort))
                {
                    combo.Items.Add(new CardCat { Id = sub.Id, Text = root.Name + "  ▸  " + sub.Name });
                    if (sub.Id == _cCatId) sel = i;
                    i++;
                }
            }
            // The selection is set before the handler is attached, so showing the current category
            // does not mark the card as changed.
            combo.SelectedIndex = sel;
            combo.SelectionChanged += delegate
            {
                // Choosing the category the card already has changes nothing, so the card is not
                // marked dirty for it.
                if (combo.SelectedItem is CardCat c && c.Id != _cCatId)
                {
                    _cCatId = c.Id;
                    CardTouched();
                    CardSay("Save moves the drawing into that folder.", false);
                }
            };
            Hn.RowCell(this, g, "Category", combo);
            // A card with no source path is shown as a data card; the third argument is true only
            // in that case.
            Hn.Row(this, g, "File", string.IsNullOrEmpty(_def.SourceRelPath)
                ? "no drawing — this is a data card" : Path.GetFileName(_def.SourceRelPath),
                   string.IsNullOrEmpty(_def.SourceRelPath), null);

            var units = new ComboBox { FontSize = 11.5, Height = 20 };
            var unitList = new[] { "mm", "cm", "m", "in", "ft", "unitless" };
            foreach (var u in unitList) units.Items.Add(u);
            // IndexOf gives -1 for a units value not in the list, and Math.Max turns that into 0,
            // so an unknown value shows as "mm".
            units.SelectedIndex = Math.Max(0, Array.IndexOf(unitList, _cUnits));
            // Attached after SelectedIndex for the same reason as the category combo; only a real
            // change marks the card dirty.
            units.SelectionChanged += delegate
            {
                if (units.SelectedItem is string s && s != _cUnits)
                {
                    _cUnits = s;
                    CardTouched();
                    CardSay("Save restamps the drawing's INSUNITS to " + s + ".", false);
                }
            };
            Hn.RowCell(this, g, "Units", units);
            t.Children.Add(g);
            t.Children.Add(Hn.Hint(this, "Renaming or re-filing MOVES the DWG on disk "
                                       + "so the folders keep mirroring the category tree."));
            LeftHost.Children.Add(Hn.Group(this, "Where it lives", null, null, t, false, Folded("lives"), s => Fold("lives", s)));
        }

        /// <summary>
        /// Writes the project's copy of the card: the field values and description, then the photos
        /// and sizes, then clears the fields the user emptied. Returns true only if every step
        /// succeeded.
        /// </summary>
        bool SaveJobCard()
        {
            try
            {
                // Only the fields the whole catalogue gives this kind of block;
                // the ones emptied on purpose stay out and are cleared below.
                var props = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // Keeps a field only if it is not one of the four excluded keys, is not
                // project-specific (no ProjectId) and was not emptied on purpose; a field with no
                // value or a null value is stored as "".
                foreach (var f in CardFields())
                    if (f.Key != "dimensions" && f.Key != "laying_pattern" && f.Key != "finish" && f.Key != "application"
                        && string.IsNullOrEmpty(f.ProjectId)
                        && !_cleared.Contains(f.Key))
                        props[f.Key] = _cProps.TryGetValue(f.Key, out var pv) ? (pv ?? "") : "";
                // The project gives the block its own description; the name, the
                // family, where the DWG lives and the units come from the library.
                props["__description"] = _cDesc ?? "";
                // HardProjectSaveInto gets the dictionary before it is passed to SetJobItemProps,
                // so anything it adds is written together with the fields.
                HardProjectSaveInto(props);
                Db.SetJobItemProps(_def.Id, props);
                string photosError = null;
                try
                {
                    var photos = _cPhotos ?? new List<string>();
                    // An out-of-range _cPhoto saves an empty card photo; every other photo goes
                    // into the numbered slots below.
                    var card = (_cPhoto >= 0 && _cPhoto < photos.Count) ? photos[_cPhoto] : null;
                    Db.SetJobBlockPhoto(_def.Id, card ?? "");     // the card the project shows
                    var rest = new Dictionary<int, string>();
                    int slot = 0;
                    // Slots are numbered from 1 and skip empty paths and any path equal, ignoring
                    // case, to the card photo: for [a, b, A] with the card at index 0, the card is
                    // a and the slots are {1: b}.
                    foreach (var p in photos)
                        if (!string.IsNullOrEmpty(p) && !string.Equals(p, card, StringComparison.OrdinalIgnoreCase))
                            rest[++slot] = p;
                    Db.SetJobBlockPhotoSlots(_def.Id, rest);
                    // Sizes are written only for a hard-project frame or a domain that carries
                    // sizes for these field keys, and then only if _cSizes exists; sizes whose
                    // label is empty are dropped.
                    if (HardProjectFrame || Domain.CarriesSizes(OwnDomain(), CardFields().Select(f => f.Key)))
                        if (_cSizes != null)            // a from-library window only carries the decisions, so sizes must not be wiped
                            Db.SetJobBlockSizes(_def.Id, _cSizes.Where(z => z != null && FurnitureSizes.LabelOf(z).Length > 0).ToList());
                    // The in-memory block follows the saved card, so switching to
                    // sizes this same sitting shows the card's picture it built.
                    var fb = Db.GetJobBlock(_def.Id);
                    // The window's block takes the photo path read back after the save, so other
                    // views this sitting show the card picture that was just chosen.
                    if (fb != null) _def.PhotoPath = fb.PhotoPath;
                }
                catch (Exception x) { Fault.Note("CardSheetWindow.SaveJobCard — photos/sizes", x); photosError = x.Message; }
                // Emptied fields are cleared after the props are written, whether or not the
                // photos failed; "__description" is skipped because it was just written from
                // _cDesc.
                foreach (var kcl in _cleared)
                    if (!string.Equals(kcl, "__description", StringComparison.OrdinalIgnoreCase)) Db.ClearJobItemProp(_def.Id, kcl);
                _cleared.Clear();
                // A photo or size failure still leaves the props saved and the list of cleared
                // fields emptied, but the card stays dirty and false is returned; listeners are
                // still told the block changed.
                if (photosError != null)
                {
                    CardSay("The photos or sizes were not saved: " + photosError, true);
                    if (_onChanged != null) { try { _onChanged(_def.Id); } catch { } }
                    return false;
                }
                // The snapshot taken on success is the new baseline for detecting further edits.
                _cDirty = false;
                _cOpened = CardSnap();
                // The message counts the values read back for the project copy: 0 gives "it
                // matches the library", 1 gives "1 value differs" and 3 gives "3 values differ".
                var haul = Db.GetJobItemProps(_def.Id).Count;
                CardSay(haul == 0 ? "Saved to this project's copy — it matches the library."
                                  : "Saved to this project's copy  ·  " + haul + " value"
                                    + (haul == 1 ? "" : "s") + " differ" + (haul == 1 ? "s" : "")
                                    + " from the library.", false);
                // Listener exceptions are swallowed so a failing listener cannot turn a completed
                // save into a failure.
                if (_onChanged != null) { try { _onChanged(_def.Id); } catch { } }
                return true;
            }
            catch (Exception x)
            {
                Fault.Note("CardSheetWindow.SaveJobCard", x);
                CardSay("Could not save it: " + x.Message, true);
                return false;
            }
        }

        /// <summary>Small top rule: appears only while this project carries its own copy and the library still has the block. The one place back out.</summary>
        void SyncTakeDoor()
        {
            // Any exception in the checks leaves the button hidden, because show starts out false.
            if (TakeLibBtn == null) return;
            bool show = false;
            try { show = _jobTier && IsCardMode && _def != null && Db.IsJobCopy(_def.Id) && Db.BlockIdExists(_def.Id); } catch { }
            TakeLibBtn.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            if (AddLibBtn != null)
            {
                bool show2 = false;
                // Adding to the library needs only a project copy; unlike taking, it does not
                // require the block to still be in the library, since it can add the copy as a new
                // block.
                try { show2 = _jobTier && IsCardMode && _def != null && Db.IsJobCopy(_def.Id); } catch { }
                AddLibBtn.Visibility = show2 ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>The way back the other way: bring this project's improved copy into the library, over the product or as a new block. The project keeps its own copy.</summary>
        internal void AddToLibrary_Click(object sender, RoutedEventArgs e)
        {
            if (_def == null || !_jobTier) return;
            try
            {
                var proj = Db.GetCurrentProject();
                // The project is named by its code when it has one, otherwise by its name, and
                // "This project" when there is no current project.
                var name = proj == null ? "This project" : (string.IsNullOrEmpty(proj.Code) ? proj.Name : proj.Code);
                // Three cases follow: not in the library (offer to add it), no differences (say so
                // and stop), or a list of differences (offer to replace the library's card, marked
                // as dangerous).
                var lib = Db.LibraryDiffOf(_def.Id);                      // null = the block isn't in the library at all
                AskWindow ask;
                if (lib == null)
                {
                    ask = new AskWindow(this, "Add to My Library", "Enter: Add · Esc: Cancel", "Add to My Library");
                    ask.Para(_def.Name + " is not in your library. Add " + name + "'s copy to your library? Its photos, "
                           + "symbol, hatch, sizes and patterns go in. " + name + " keeps its own copy; nothing in the drawing changes.");
                }
                else if (lib.Count == 0)
                {
                    CardSay("Your library's card for " + _def.Name + " is the same as " + name + "'s: nothing to add.", false);
                    return;
                }
                else
                {
                    var lines = new List<string>();
                    // Each difference is read as three parts shown as "part0 part1 → part2", and
                    // all of them are joined with " · " in the question.
                    foreach (var d in lib) lines.Add(d[0] + " " + d[1] + " → " + d[2]);
                    ask = new AskWindow(this, "Add to My Library", "Esc: Cancel", "Update My Library's Card");
                    ask.Para("Your library has " + _def.Name + ". " + name + "'s copy differs in " + lib.Count + ": " + string.Join(" · ", lines.ToArray()) + ". "
                           + "Your library's card becomes " + name + "'s. Other projects keep their own copies. Your id stays.");
                    ask.Danger();
                }
                if (ask.ShowDialog() != true) return;
                // The returned text is shown as the card message as it is, without being checked.
                CardSay(Db.AddJobItemToLibrary(_def.Id), false);
            }
            catch (Exception x) { Fault.Note("CardSheetWindow.AddToLibrary", x); CardSay("Not added to your library: " + x.Message, true); }
        }

        /// <summary>
        /// Replaces the project's copy with the library's values after asking, then redraws any
        /// affected pieces and reloads the card in place.
        /// </summary>
        internal void TakeLibrary_Click(object sender, RoutedEventArgs e)
        {
            if (_def == null || !_jobTier) return;
            // The changes are read before TakeLibraryVersion runs, because afterwards the project
            // copy already matches the library and there would be nothing left to report or
            // redraw.
            var f = SizeFollow.LibraryChanges(_def.Id, _def.Name);   // what the library says, before it wins
            if (MessageBox.Show(this,
                    "The project's name, photos, fields and sizes for " + _def.Name + " become the library's.\n\n"
                  + "The project's decisions — symbol, variants, hatches, codes — stay.\n\n"
                  + (f.Pieces > 0 ? "Redraws " + TypeWords.Pieces(f.Pieces, "piece", "pieces") + ": "
                        + string.Join(" ", f.Lines.ToArray()) + "\n\n" : "")
                  + "Go ahead?", "Take the Library's Version",
                    MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
            try
            {
                // A false result means there was no library block to take; the buttons are
                // refreshed so the take button goes away.
                if (!Db.TakeLibraryVersion(_def.Id))
                {
                    CardSay("The library no longer has " + _def.Name + " — nothing to take.", true);
                    SyncTakeDoor(); return;
                }
                // The library wins: redraw the pieces this copy owned before the
                // card reloads — a size is a number everything in the drawing follows.
                if (f.Any) SizeFollow.AfterUpdate(new[] { _def.Id });
                // The existing _def object is updated field by field instead of replaced, so
                // anything else holding the same object sees the library's values; a missing Attrs
                // becomes an empty dictionary.
                var lb = Db.GetJobBlock(_def.Id);                         // reload in place — the project's block, now the library's values
                if (lb != null) { _def.Name = lb.Name; _def.Description = lb.Description; _def.CategoryId = lb.CategoryId; _def.Units = lb.Units;
                                  _def.Tags = lb.Tags; _def.IsDynamic = lb.IsDynamic; _def.SourceRelPath = lb.SourceRelPath; _def.ThumbPath = lb.ThumbPath; _def.PhotoPath = lb.PhotoPath;
                                  _def.SymbolId = lb.SymbolId; _def.Attrs = lb.Attrs ?? new Dictionary<string, string>(); }
                _cleared.Clear();
                // Resetting _cardLoaded before ApplyCardMode makes the card rebuild from the
                // reloaded block, and the fresh snapshot means the reload does not count as an
                // unsaved edit.
                _cDirty = false; _cOpened = CardSnap(); _cardLoaded = false; ApplyCardMode();
                CardSay("Took the library's version of " + _def.Name + " — the project's symbol, variants, hatches and codes are as they were.", false);
                // Listener exceptions are swallowed here as in SaveJobCard, so the completed take
                // is still reported as done.
                if (_onChanged != null) { try { _onChanged(_def.Id); } catch { } }
            }
            catch (Exception x) { Fault.Note("CardSheetWindow.TakeLibrary — the copy was not replaced", x); CardSay("Could not take it: " + x.Message, true); }
        }
    }
}
