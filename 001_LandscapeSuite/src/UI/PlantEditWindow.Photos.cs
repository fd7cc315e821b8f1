/*
 * Part of the plant editor window: custom "own" columns, the photograph slots, the screen heading
 * with its back and next steps, the genus and species row, and the picture panel at the side. A
 * photograph comes in by pick, drop or paste. PhotoTarget chooses a free file path and the file is
 * copied or encoded there. The copy is recorded in _newFiles, any earlier copy made this session
 * for the slot is deleted, the slot is pointed at the new path, and PhotosChanged marks the change
 * and re-renders. Lighting a row sets _lit, repaints the backgrounds registered in _rowKeys and
 * rebuilds the picture panel for that row. Several internal members expose that state to tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using LandscapeSuite.Core;
using LandscapeSuite.Data;
using static LandscapeSuite.UI.AppTheme;
using static LandscapeSuite.Core.PlantEditLayout;

namespace LandscapeSuite.UI
{
    public partial class PlantEditWindow : Window
    {
        /// <summary>
        /// Adds a softscape custom column from _ownName and _ownUnit. On an error it reports it and
        /// returns with _ownAdding still set. On success it leaves adding mode and ticks the
        /// columns on the softscape schedule. A failure there is noted and does not undo the add.
        /// </summary>
        private void OwnAdd()
        {
            // A null result means the column was added; any other value is the message to show.
            string error = Db.AddOwnColumn("soft", _ownName, _ownUnit);
            if (error != null) { Say(error, true); return; }

            // Automatically add it to the schedule
            _ownAdding = false;
            try
            {
                // Every soft custom column is shown again, not only the new one. Columns added
                // earlier come back on even if they had been unticked.
                foreach (var c in Db.OwnColumns("soft"))
                    ScheduleBuilder.ShowColumn(ScheduleBuilder.ScheduleType.Softscape, c.Key);
            }
            catch (Exception ex)
            {
                Fault.Note("PlantEditWindow — the new column was not ticked on the schedule", ex);
            }

            // The message is set directly and _msgBad is cleared so it reads as success; Render
            // then redraws the window.
            _msg = "Added. Every plant on this project's schedule carries it now.";
            _msgBad = false;
            Render(false);
        }

        /// <summary>
        /// Removes the column from the database, then forgets its pending value and change mark so
        /// a later save writes nothing for a key that no longer exists. If the removal throws, both
        /// are kept and the error is shown. _ownAsk is cleared either way.
        /// </summary>
        private void OwnRemove(Db.OwnColumn c)
        {
            try
            {
                Db.RemoveOwnColumn(c.Domain, c.Key);
                // Without these two removals, OwnSave would still call SetOwnValue for the removed
                // key.
                _ownVals.Remove(c.Key);
                _changed.Remove(c.Key);
                _msg = c.Header() + " is off this project's plant schedule.";
                _msgBad = false;
            }
            catch (Exception ex)
            {
                Fault.Note("PlantEditWindow — a custom column was not removed", ex);
                _msg = "Not removed: " + ex.Message;
                _msgBad = true;
            }
            _ownAsk = null;
            Render(false);
        }

        /// <summary>
        /// Writes every pending custom value for this plant, so _def must be set. It then clears
        /// the schedule's column cache so the new values are read. A failure to clear the cache is
        /// noted, not raised.
        /// </summary>
        private void OwnSave()
        {
            foreach (var kv in _ownVals) Db.SetOwnValue(_def.Id, null, kv.Key, kv.Value);
            try { ScheduleBuilder.ClearColumnCache(); }
            catch (Exception ex)
            {
                Fault.Note("PlantEditWindow — the schedule's column cache was not cleared; it re-reads on its own", ex);
            }
        }

        /// <summary>The label a name sits under on the face.</summary>
        private static string SlotName(int slot) => TitleCase.Of(PlantFields.PhotoSlots[slot]);

        /// <summary>
        /// Returns null unless the slot has a non-empty path and that file exists on disk right
        /// now. A reference to a deleted file therefore looks like an empty slot to every caller.
        /// </summary>
        private string PathOf(int slot)
        {
            string p;
            return _photos.TryGetValue(slot, out p) && !string.IsNullOrEmpty(p) && File.Exists(p) ? p : null;
        }

        // ---- the face -----------------------------------------------------------

        /// <summary>A decoded photograph, or null when missing or unreadable.</summary>
        private ImageSource Picture(string path, int px)
        {
            // A null path from PathOf skips the cache. The px size hint is passed through
            // unchanged.
            if (path == null) return null;
            try { return ImageCache.Get(path, px); }
            catch (Exception ex)
            {
                // A photograph that will not decode is the same as one that was
                // never there.
                Fault.Note("PlantEditWindow — a photograph did not decode", ex);
                return null;
            }
        }

        /// <summary>
        /// Builds one clickable, droppable photo cell. With left set, it is the big Plant card: its
        /// 1px border is fixed, it gets a "Plant" label and the full prompt, and it asks for 480
        /// rather than 640. With a photo, a blurred copy fills the cell behind a sharp copy that
        /// shows the whole image. Clicking picks a file; dropping takes the first dropped file.
        /// </summary>
        private Border PhotoFace(int slot, double height, bool left)
        {
            var cell = new Border
            {
                Height = height, Background = B("HnShot"), BorderBrush = B("HnEdge"),
                BorderThickness = new Thickness(left ? 1 : 0),
                Cursor = Cursors.Hand, AllowDrop = true, ClipToBounds = true,
            };
            var g = new Grid();
            var src = Picture(PathOf(slot), left ? 480 : 640);
            if (src != null)
            {
                // The blurred copy is enlarged 1.25 times about its centre. The cell clips to its
                // bounds, so the blur's faded rim falls outside and is cut off.
                var back = new Image
                {
                    Source = src, Stretch = Stretch.UniformToFill, Opacity = 0.8,
                    Effect = new System.Windows.Media.Effects.BlurEffect { Radius = 18 },
                    RenderTransformOrigin = new System.Windows.Point(0.5, 0.5),
                    RenderTransform = new ScaleTransform(1.25, 1.25),
                };
                g.Children.Add(back);
                // Uniform keeps the whole photograph visible. The blurred layer fills any
                // letterbox space around it.
                var sharp = new Image { Source = src, Stretch = Stretch.Uniform };
                RenderOptions.SetBitmapScalingMode(sharp, BitmapScalingMode.HighQuality);
                g.Children.Add(sharp);
                if (left) g.Children.Add(new Border
                {
                    Background = new SolidColorBrush(Color.FromArgb(0xCC, 0x1F, 0x1F, 0x1F)),
                    Padding = new Thickness(6, 1, 6, 1), HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Bottom,
                    Child = new TextBlock { Text = "Plant", FontSize = 10, Foreground = B("HnInk2") },
                });
                // PathOf is read again for the file name; src being non-null means the path
                // existed a moment ago.
                cell.ToolTip = Path.GetFileName(PathOf(slot)) + "\nClick to change, or drop a file here";
            }
            else
            {
                var col = new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
                // Plant is the one slot shown big, so its card earns the full prompt;
                // the smaller cards say the short thing.
                if (left)
                {
                    col.Children.Add(new TextBlock { Text = "＋ Plant Photograph", FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = B("HnInk2"), HorizontalAlignment = HorizontalAlignment.Center });
                    col.Children.Add(new TextBlock { Text = "Click, paste, or drop a file", FontSize = 11, Foreground = B("HnInk3"), HorizontalAlignment = HorizontalAlignment.Center });
                }
                else
                {
                    col.Children.Add(new TextBlock { Text = "＋ Click, paste, or drop a file", FontSize = 11, Foreground = B("HnInk3"), HorizontalAlignment = HorizontalAlignment.Center });
                }
                g.Children.Add(col);
                cell.ToolTip = "The " + PlantFields.PhotoSlots[slot].ToLowerInvariant() + " photograph: click to pick a file, or drop one here";
            }
            cell.Child = g;
            AutomationName(cell, "The " + PlantFields.PhotoSlots[slot] + " photograph");
            // Small cells have no border at rest, so hovering adds one. The Plant card already has
            // its border and only changes colour.
            cell.MouseEnter += (s, e) => { cell.BorderBrush = B("HnSelEdge"); if (!left) cell.BorderThickness = new Thickness(1); };
            cell.MouseLeave += (s, e) => { cell.BorderBrush = B("HnEdge"); if (!left) cell.BorderThickness = new Thickness(0); };
            // Marked handled so an enclosing element does not also act on the click.
            cell.MouseLeftButtonUp += (s, e) => { e.Handled = true; PickPhoto(slot); };
            // Only file drops are offered a copy cursor; text or other data shows the no-drop
            // cursor.
            cell.DragOver += (s, e) => { e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None; e.Handled = true; };
            cell.Drop += (s, e) =>
            {
                e.Handled = true;
                try
                {
                    // Only the first file is taken when several are dropped. A drop with no file
                    // list does nothing.
                    var files = e.Data.GetData(DataFormats.FileDrop) as string[];
                    if (files == null || files.Length == 0) return;
                    // TakePhoto can throw, for example from File.Copy. The catch below turns that
                    // into a message instead of a crash.
                    TakePhoto(slot, files[0]);
                }
                catch (Exception ex)
                {
                    Fault.Note("PlantEditWindow — a dropped photograph", ex);
                    Say("The dropped file was not taken: " + ex.Message, true);
                }
            };
            return cell;
        }

        /// <summary>Every slot, each with its own change and paste.</summary>
        private UIElement PhotoScreen()
        {
            // Lays out one card per slot in two columns, each with a 150-high face, the slot's
            // name and its buttons. Remove appears only while the slot has a file on disk.
            var grid = new UniformGrid { Columns = 2, Margin = new Thickness(6, 0, 6, 6) };
            for (int s = 0; s < PlantFields.PhotoSlots.Length; s++)
            {
                // A fresh local per pass. The lambdas below capture it, and capturing the shared
                // loop variable would give every button the final value of s.
                int slot = s;
                var buttons = new StackPanel { Orientation = Orientation.Horizontal };
                buttons.Children.Add(SlotBtn("Change…", () => PickPhoto(slot)));
                buttons.Children.Add(SlotBtn("Paste", () => PastePhoto(slot)));
                if (PathOf(slot) != null)
                    buttons.Children.Add(SlotBtn("Remove", () => RemovePhoto(slot)));
                var bar = new DockPanel { LastChildFill = true, Margin = new Thickness(6, 5, 6, 5) };
                var name = new TextBlock
                {
                    Text = SlotName(slot), FontSize = 11.5, FontWeight = FontWeights.SemiBold,
                    Foreground = B("HnInk"), Margin = new Thickness(0, 0, 0, 4), TextTrimming = TextTrimming.CharacterEllipsis,
                };
                DockPanel.SetDock(name, Dock.Top);
                bar.Children.Add(name);
                bar.Children.Add(buttons);
                var face = new StackPanel();
                face.Children.Add(PhotoFace(slot, 150, false));
                face.Children.Add(bar);
                // 4px between the columns, 8 between the rows.
                grid.Children.Add(new Border
                {
                    Background = B("HnSunken"), BorderBrush = B("HnEdge"), BorderThickness = new Thickness(1),
                    Margin = new Thickness(slot % 2 == 0 ? 0 : 4, slot < 2 ? 0 : 8, slot % 2 == 0 ? 4 : 0, 0),
                    Child = face,
                });
            }
            return grid;
        }

        /// <summary>
        /// A Small button shrunk to fit under a photo card, with a 4px left gap between neighbours.
        /// </summary>
        private Button SlotBtn(string text, Action act)
        {
            var b = Small(text, act);
            b.Height = 20;
            b.Padding = new Thickness(7, 0, 7, 0);
            b.FontSize = 10.5;
            b.Margin = new Thickness(4, 0, 0, 0);
            return b;
        }

        /// <summary>The first slot's photograph line: a thumbnail, a pick and a paste.</summary>
        private UIElement EssPhotoLine()
        {
            // Works only on slot 0. The thumbnail appears only when the file decodes, and the pick
            // button reads "Change…" or "Pick a File…" depending on whether a file exists.
            var stack = new StackPanel();
            var bar = new WrapPanel { VerticalAlignment = VerticalAlignment.Center };
            string path = PathOf(0);
            var src = Picture(path, 200);
            if (src != null)
            {
                var pic = new Image
                {
                    Source = src, Width = 96, Height = 64, Stretch = Stretch.UniformToFill,
                    Margin = new Thickness(0, 0, 8, 0),
                };
                RenderOptions.SetBitmapScalingMode(pic, BitmapScalingMode.HighQuality);
                bar.Children.Add(new Border
                {
                    BorderBrush = B("HnEdge"), BorderThickness = new Thickness(1), Margin = new Thickness(0, 0, 8, 0), Child = pic,
                });
            }
            var pick = Small(path != null ? "Change…" : "Pick a File…", () => PickPhoto(0));
            pick.Margin = new Thickness(0, 0, 6, 0);
            pick.VerticalAlignment = VerticalAlignment.Center;
            var paste = Small("Paste", () => PastePhoto(0));
            paste.VerticalAlignment = VerticalAlignment.Center;
            // Registers the pick button under "photo:0" in _focus.
            _focus["photo:0"] = pick;
            bar.Children.Add(pick);
            bar.Children.Add(paste);
            stack.Children.Add(bar);
            // Shows the file's name, or a hint about dropping a file when the slot is empty.
            stack.Children.Add(Note(path != null ? Path.GetFileName(path) : "Or drop it on the picture at the top left.", null));
            return stack;
        }

        /// <summary>What every path that changes a slot's photograph does.</summary>
        private void PhotosChanged()
        {
            // Marks photos as changed and clears any old message so an earlier error does not
            // linger after the new picture shows.
            _changed.Add("photos");
            _msg = null;
            Render(false);
        }

        /// <summary>
        /// DropSessionCopy must run before the slot is removed. It finds the copy through
        /// _photos[slot], so in the other order a copy made this session would never be deleted.
        /// </summary>
        private void RemovePhoto(int slot)
        {
            DropSessionCopy(slot);
            _photos.Remove(slot);
            PhotosChanged();
        }

        /// <summary>A copy made this session that the slot is about to stop pointing
        /// at — a replacement, not a discard. A photograph the plant already had is
        /// never deleted: Remove only forgets the reference.</summary>
        private void DropSessionCopy(int slot)
        {
            // Deletes the slot's current file only if it is in _newFiles, meaning it was copied in
            // this session. A photograph the plant already had fails the _newFiles.Remove test and
            // stays on disk. A failed delete is noted and the file stays behind.
            string old;
            if (!_photos.TryGetValue(slot, out old) || string.IsNullOrEmpty(old)) return;
            if (!_newFiles.Remove(old)) return;
            try { if (File.Exists(old)) File.Delete(old); }
            catch (Exception ex) { Fault.Note("PlantEditWindow — a replaced photograph copy stays behind", ex); }
        }

        /// <summary>Drops every session copy the photograph set no longer names.</summary>
        private void DropUnusedCopies()
        {
            // Compares paths ignoring case. Empty slot values are left out, so they never count as
            // in use.
            var used = new HashSet<string>(_photos.Values.Where(v => !string.IsNullOrEmpty(v)), StringComparer.OrdinalIgnoreCase);
            // ToList takes a snapshot first, because _newFiles is changed inside the loop.
            foreach (var f in _newFiles.Where(f => !used.Contains(f)).ToList())
            {
                _newFiles.Remove(f);
                try { if (File.Exists(f)) File.Delete(f); }
                catch (Exception ex) { Fault.Note("PlantEditWindow — an unused photograph copy stays behind", ex); }
            }
        }

        /// <summary>
        /// Accepts JPG, PNG, GIF and BMP by extension, compared in lower case. For example
        /// "Rose.JPEG" becomes ".jpg", and a file with no extension gives "" and is rejected. The
        /// file is copied before any state changes. File.Copy does not overwrite, so if it throws,
        /// the slot and _newFiles are left as they were.
        /// </summary>
        private void TakePhoto(int slot, string file)
        {
            string ext = Path.GetExtension(file).ToLowerInvariant();
            if (ext == ".jpeg") ext = ".jpg";
            if (ext != ".jpg" && ext != ".png" && ext != ".gif" && ext != ".bmp")
            {
                Say("Not a picture: " + Path.GetFileName(file) + ". A photograph is a JPG, PNG, GIF or BMP.", true);
                return;
            }
            string copyTo = PhotoTarget(slot, ext);
            File.Copy(file, copyTo);
            // Recorded at once, so the new copy counts as a session copy that a later replace or
            // DropUnusedCopies may delete.
            _newFiles.Add(copyTo);
            // Runs while _photos[slot] still names the old file; the next line then points the
            // slot at the new copy.
            DropSessionCopy(slot);
            _photos[slot] = copyTo;
            PhotosChanged();
        }

        /// <summary>
        /// Opens a picture dialog. Cancelling changes nothing. A failed copy is noted and shown as
        /// a message.
        /// </summary>
        private void PickPhoto(int slot)
        {
            var d = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "Images (*.jpg;*.jpeg;*.png;*.gif;*.bmp)|*.jpg;*.jpeg;*.png;*.gif;*.bmp",
                Title = "The " + PlantFields.PhotoSlots[slot].ToLowerInvariant() + " photograph",
            };
            DialogStart.At(d, DialogStart.Library(LibraryHome.Kind.Photos));
            // ShowDialog returns a nullable bool, so both false and null count as a cancel.
            if (d.ShowDialog(this) != true) return;
            try { TakePhoto(slot, d.FileName); }
            catch (Exception ex)
            {
                Fault.Note("PlantEditWindow — a photograph was not copied in", ex);
                Say("The photograph could not be copied in: " + ex.Message, true);
            }
        }

        /// <summary>
        /// Builds the candidate name as base_N with N = slot + 1, adding _1, _2 and so on while the
        /// name is taken. For slot 0 the tries are X_1.jpg, then X_1_1.jpg, then X_1_2.jpg. The
        /// base is the sanitized composed name, or "plant" when that is empty. The candidate is
        /// passed to LibraryHome.PhotoTarget together with the plant id (null without _def), the
        /// shelf id and the current photo paths, and its result is returned.
        /// </summary>
        private string PhotoTarget(int slot, string ext)
        {
            string shelfDir = LibraryHome.PhotoDir("Softscape", Path.Combine(Path.Combine(Path.Combine(Db.LibraryRoot, "Photos"), "Softscape"), BlockHarvester.Sanitize(ShelfName())));
            string baseName = BlockHarvester.Sanitize(ComposedName().Length > 0 ? ComposedName() : "plant");
            string path;
            int salt = 0;
            // salt is 0 on the first try, so the first name has no extra suffix; each pass then
            // adds one.
            do { path = Path.Combine(shelfDir, baseName + "_" + (slot + 1) + (salt == 0 ? "" : "_" + salt) + ext); salt++; } while (File.Exists(path));
            return LibraryHome.PhotoTarget(_def == null ? null : _def.Id, ShelfId(), _photos.Values, path);
        }

        /// <summary>Paste a picture from the clipboard — the screenshot, or
        /// right-click a photograph in the browser → Copy Image, then Paste here.</summary>
        private void PastePhoto(int slot)
        {
            // Reads an image from the clipboard. A failed read is noted and treated like an empty
            // clipboard. The picture is always saved as PNG, then the same record, drop and point
            // steps as TakePhoto follow.
            BitmapSource src = null;
            try { src = Clipboard.GetImage(); }
            catch (Exception ex) { Fault.Note("PlantEditWindow — the clipboard was not read", ex); }
            if (src == null)
            {
                Say("No picture on the clipboard. In the browser, right-click the photograph, choose Copy Image, then Paste here.", true);
                return;
            }
            try
            {
                string path = PhotoTarget(slot, ".png");
                // FileMode.Create makes the file or truncates one that already exists at the
                // chosen path.
                using (var fs = new FileStream(path, FileMode.Create))
                {
                    var encoder = new PngBitmapEncoder();
                    encoder.Frames.Add(BitmapFrame.Create(src));
                    encoder.Save(fs);
                }
                _newFiles.Add(path);
                DropSessionCopy(slot);
                _photos[slot] = path;
                PhotosChanged();
            }
            catch (Exception ex)
            {
                Fault.Note("PlantEditWindow — a pasted photograph", ex);
                Say("The picture could not be pasted: " + ex.Message, true);
            }
        }

        // ---- The screen's heading, and its next and back ------------------------

        private void RenderSecHead()
        {
            // Rebuilds the heading: the screen's title and hint, with back and next links taken
            // from the flat screen order. With order [a,b,c], screen a has only next "b" and
            // screen c has only back "b". If _sec is not in the list, i is -1 and neither link
            // appears.
            var screen = Current();
            // The heading names the screen; Back and Next step through the screens
            // in order. Right-stacked: the title is the long part, and it is the
            // only one that should cut short.
            var dock = new DockPanel { LastChildFill = true };
            var ord = PlantEditLayout.FlatOrder(_door, Advanced);
            int i = ord.IndexOf(_sec);
            string back = i > 0 ? ord[i - 1] : null;
            string next = i >= 0 && i < ord.Count - 1 ? ord[i + 1] : null;
            var right = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(8, 3, 0, 0) };
            // Cleared first so links from the previous screen do not survive when this screen has
            // none.
            _backBtn = null;
            _nextBtn = null;
            // A back link is offered only when _doorRow is set; LedgerNext is told the same flag.
            bool previewed = _doorRow != null;
            if (previewed && back != null)
            {
                string b = back;
                _backBtn = Step("‹ " + NameOfScreen(back), () => { Go(b, false); FocusSoon("back"); });
                right.Children.Add(_backBtn);
                if (next != null)
                    right.Children.Add(new TextBlock
                    {
                        Text = " · ", FontSize = 12, Foreground = B("HnLit"), VerticalAlignment = VerticalAlignment.Center,
                    });
            }
            if (next != null)
            {
                string s = next;
                _nextBtn = Step(NameOfScreen(next) + " ›", () => { Go(s, false); FocusSoon("next"); });
                right.Children.Add(_nextBtn);
            }
            // The right-hand stack is added before the title. With LastChildFill, the title, as
            // the last child, takes what width remains and trims there.
            DockPanel.SetDock(right, Dock.Right);
            dock.Children.Add(right);
            var title = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            title.Children.Add(new TextBlock
            {
                Text = screen.Title, FontSize = 15, FontWeight = FontWeights.SemiBold,
                Foreground = B("HnInk"), TextTrimming = TextTrimming.CharacterEllipsis,
            });
            title.Children.Add(new TextBlock
            {
                Text = screen.Hint, FontSize = 12, Foreground = B("HnInk3"), TextTrimming = TextTrimming.CharacterEllipsis,
                ToolTip = screen.Hint,
            });
            dock.Children.Add(title);
            SecHead.Child = dock;
            // Records how the two arrows read together, for tests to check without a window.
            StepWords = PlantEditLayout.LedgerNext(back == null ? null : NameOfScreen(back), next == null ? null : NameOfScreen(next), previewed);
        }

        /// <summary>What the heading's two arrows read as a pair, for a test to read.</summary>
        internal string StepWords { get; private set; }

        /// <summary>
        /// A borderless, transparent button drawn as a link. Its automation name is its own text.
        /// </summary>
        private Button Step(string text, Action act)
        {
            var b = new Button
            {
                Content = text, FontSize = 12, Foreground = B("HnLit"), Background = Brushes.Transparent,
                BorderThickness = new Thickness(0), Padding = new Thickness(0), Cursor = Cursors.Hand,
                VerticalAlignment = VerticalAlignment.Center, Template = FlatTemplate(),
            };
            AutomationName(b, text);
            b.Click += (s, e) => act();
            return b;
        }

        /// <summary>
        /// An unknown screen id gives an empty name rather than null.
        /// </summary>
        private static string NameOfScreen(string id)
        {
            PlantEditLayout.Screen s = PlantEditLayout.ScreenById(id);
            return s == null ? "" : s.Name;
        }

        /// <summary>
        /// Appends an auto-height row to g with the label in column 0 and a Rename… control in
        /// column 1. The label turns amber once genus has changed. The label border is registered
        /// under RenameRow so LightRow repaints it. A press on either cell lights that row; the
        /// preview event fires before the Rename button handles the click.
        /// </summary>
        private void AddNameRow(Grid g)
        {
            int row = g.RowDefinitions.Count;
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var l = new Border
            {
                Background = Brushes.Transparent, BorderBrush = B("HnRowLine"), BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(8, 6, 8, 4),
                Child = new TextBlock { Text = "Genus · Species", FontSize = 12, Foreground = RowChanged("genus") ? B("HnAmber") : B("HnInk2") },
            };
            var val = new StackPanel();
            var head = new StackPanel { Orientation = Orientation.Horizontal };
            head.Children.Add(new TextBlock
            {
                Text = "The title above", FontSize = 12.5, FontStyle = FontStyles.Italic,
                Foreground = B("HnInk"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0),
            });
            var rename = Small("Rename…", StartRename);
            rename.VerticalAlignment = VerticalAlignment.Center;
            head.Children.Add(rename);
            val.Children.Add(head);
            val.Children.Add(new TextBlock
            {
                Text = "changes Genus and Species together", FontSize = 10.5,
                Foreground = B("HnInk3"), Margin = new Thickness(0, 3, 0, 0),
            });
            var v = new Border
            {
                BorderBrush = B("HnRowLine"), BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(0, 5, 6, 5), MinHeight = 30, Child = val,
            };
            l.Padding = new Thickness(6, 6, 6, 4);
            Grid.SetRow(l, row); Grid.SetColumn(l, 0);
            Grid.SetRow(v, row); Grid.SetColumn(v, 1);
            g.Children.Add(l);
            g.Children.Add(v);
            _rowKeys[RenameRow] = l;
            foreach (var part in new UIElement[] { l, v })
                part.PreviewMouseLeftButtonDown += (s, e) => LightRow(RenameRow);
        }

        /// <summary>The row, row group or control the picture panel is describing —
        /// for a test that cannot open a window to watch it.</summary>
        internal string LitRow => _lit;

        /// <summary>The heading over the picture panel, for a test to read.</summary>
        internal string PicTitle { get; private set; }

        /// <summary>Lights a row the same way hovering one does — for a test.</summary>
        internal void LightForTest(string id) { LightRow(id); }

        /// <summary>Lights one row and returns the others to their own fill. A no-op
        /// when it already is lit.</summary>
        private void LightRow(string id)
        {
            // Returning early when already lit avoids rebuilding the picture panel on every hover
            // over the same row.
            if (_lit == id) return;
            _lit = id;
            // The lit row gets the hot fill. Other rows get the key-cell fill on ledger screens
            // and no fill elsewhere.
            foreach (var kv in _rowKeys) kv.Value.Background = kv.Key == id ? B("HnRowHot") : IsLedger(Current()) ? B("HnKeyCell") : Brushes.Transparent;
            RenderPic();
        }

        /// <summary>The flower's colour as a brush, for the picture panel's swatch — or
        /// the ledger's green when the plant has none set.</summary>
        private Brush FlowerBrush()
        {
            // Takes the first flower colour, splitting on '/' or ',' and trimming, so "Pink /
            // White" gives "Pink". It then looks up its hex code for the field's colour kind. A
            // missing field, no colour, no match or any exception falls back to the green.
            try
            {
                var field = PlantEditLayout.FieldOf("aub_FlowerColors");
                string first = (P("aub_FlowerColors") ?? "").Split(new[] { '/', ',' }, System.StringSplitOptions.RemoveEmptyEntries)
                    .Select(x => x.Trim()).FirstOrDefault(x => x.Length > 0);
                var hex = field == null || first == null ? null : PlantOwnColour.HexOf(field.ColourKind, first);
                if (hex != null) return Hex(hex);
            }
            catch (Exception ex)
            {
                Fault.Note("PlantEditWindow — the flower's colour (green, then)", ex);
            }
            return Hex("#7FAE73");
        }
        private TextBlock PicCap(string t) => new TextBlock { Text = t, FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = Hex("#A9A9A9"), Margin = new Thickness(0, 2, 0, 8) };
        /// <summary>
        /// Besides the text block, PicHead records the heading in PicTitle for tests.
        /// </summary>
        private TextBlock PicHead(string t) { PicTitle = t; return new TextBlock { Text = t, FontSize = 13.5, FontWeight = FontWeights.SemiBold, Foreground = B("HnLit"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) }; }
        private TextBlock PicSay(string t) { return new TextBlock { Text = t, FontSize = 12, Foreground = B("HnInk3"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 0), LineHeight = 16 }; }

        /// <summary>
        /// Rebuilds the side panel for the lit row, taking the first branch that matches: sizes,
        /// wind, sun and water levels, bloom, photos, then the general case. The order matters: a
        /// numeric row on the looks screen goes to sizes before bloom, while numbers on the own
        /// screen fall through. Any exception is noted and the panel is left as far as it got.
        /// </summary>
        private void RenderPic()
        {
            // Returns while the panel does not exist yet.
            if (PicCol == null) return;
            try
            {
            PicCol.Children.Clear();
            var screen = Current();
            string lit = _lit;
            var kind = PlantEditLayout.ControlOf(lit);
            if (screen.Id == "size" || kind == PlantEditControl.Range || (kind == PlantEditControl.Num && screen.Id != "own"))
            {
                PicSizes();
                return;
            }
            // The wind picture shows only when wind is both lit and the door row.
            if (lit == "wind" && _doorRow == "wind") { PicWind(); return; }
            if (lit == "water_category" || lit == "sun") { PicLevels(lit); return; }
            if (screen.Id == "looks" && (lit == null || lit == "bloom_months"
                || lit == "aub_FlowerColors")) { PicBloom(); return; }
            // On Photos the panel says where the slots show.
            if (screen.Id == "photos")
            {
                PicCol.Children.Add(PicCap("WHERE THEY SHOW"));
                PicCol.Children.Add(PicHead("The card’s Photo view"));
                PicCol.Children.Add(PicSay("Plant is the card’s big picture; Leaves, Flower and Fruit sit in its photo strip. Paste takes the clipboard; Search ↗ opens a web search for the botanical name."));
                return;
            }
            // The plant's photo appears on the identity and essentials screens, and on ledger
            // screens only when slot 0 has a file. The caption switches to match.
            bool plantPhoto = screen.Id == "identity" || screen.Id == "ess" || (IsLedger(screen) && HasPhoto(0));
            PicCol.Children.Add(PicCap(plantPhoto ? "THE PLANT" : "WHAT IT MEANS"));
            if (plantPhoto && HasPhoto(0))
            {
                var onFile = new Image { Stretch = Stretch.UniformToFill, Width = 206, Height = 164, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 8) };
                // Picture already returns null on a decode failure; this empty catch keeps a blank
                // image for anything else.
                try { onFile.Source = Picture(PathOf(0), 320); } catch { }
                PicCol.Children.Add(onFile);
            }
            // The rename row reads as "Genus · Species"; any other lit row uses its label; with
            // nothing lit, the screen's name.
            string heading = lit == RenameRow ? "Genus · Species" : (lit != null ? PlantEditLayout.LabelOf(lit)
                                   : screen.Name);
            string rows = lit != null && lit != RenameRow && PicksAsRows(lit) ? RowText(lit) : "";
            // Row text starting with "~" is not appended. When wind has no usable row text, the
            // heading ends "· not set".
            if (rows.Length > 0 && !rows.StartsWith("~", System.StringComparison.Ordinal)) heading += " · " + rows;
            else if (lit == "wind") heading += " · not set";
            PicCol.Children.Add(PicHead(heading));
            // Uses the tip first, then the word's meaning, then the screen's hint.
            PicCol.Children.Add(PicSay(Tip(lit) ?? WordMeaning(lit) ?? screen.Hint));
            }
            catch (Exception ex)
            {
                Fault.Note("PlantEditWindow — the picture panel", ex);
            }
        }
    }
}
