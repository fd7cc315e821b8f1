/*
 * Builds the Assembler's section rail and footer, drives the guide line from whatever control the
 * pointer is over, copies photographs into the library's photo folder, and writes the piece on
 * save. The rail and footer are rebuilt whole from Secs(), the current _sec and the _changed set
 * on each call. A message passed to Say replaces the footer's status line while it is set. PointAt
 * climbs from a control to the nearest attached guide key and calls Guide, while Refuse pins a
 * message to one key through _sticky so that hovering that same control does not replace it.
 * DoSave checks the name, the shelf and every size's shape, creates the card first for a new
 * piece, and removes it again through TakeBack when the write fails; Finish releases the close
 * guard before ending the dialog.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using LandscapeSuite.Core;
using LandscapeSuite.Data;
using Microsoft.Win32;
using WpfEllipse = System.Windows.Shapes.Ellipse;

namespace LandscapeSuite.UI
{
    /* The Assembler's section rail, footer, guide line, photographs, and the save and the close. */
    public partial class AssemblerWindow
    {
        /// <summary>
        /// Invariant formatting keeps the rail's section numbers the same whatever the user's
        /// locale.
        /// </summary>
        private static readonly CultureInfo PInv = CultureInfo.InvariantCulture;

        private static readonly string[] Fixings = { "Surface Bolted", "Root Fixed", "In-Ground", "Free-Standing", "Wall Fixed" };

        /// <summary>
        /// Slot i of _photos maps to entry i here, and DoSave walks these indices in order, so this
        /// order is the order of the saved photos, ahead of the extras.
        /// </summary>
        private static readonly string[] PhotoSlots = { "Piece", "In Use", "Detail", "Maker’s Drawing" };

        /* The guide key each control carries; PointAt walks up to the nearest one. */
        private static readonly DependencyProperty GProperty =
            DependencyProperty.RegisterAttached("AsmG", typeof(string), typeof(AssemblerWindow), new PropertyMetadata(null));

        /// <summary>
        /// Clears and rebuilds the whole rail on each call, with one button per section from
        /// Secs(), where s[0] is the id and s[1] the label. It does nothing until _railBox exists.
        /// </summary>
        private void RenderRail()
        {
            if (_railBox == null) return;
            _railBox.Children.Clear();
            var list = new StackPanel();
            int n = 0;
            foreach (string[] s in Secs())
            {
                string id = s[0];
                // The current section gets the selection brushes on every part of its row.
                bool on = id == _sec;
                var row = new DockPanel { LastChildFill = true };

                // Numbering starts at 1, matching Alt+1 to Alt+9 in Keys, which maps those keys to
                // list indices 0 to 8.
                n++;
                var num = new TextBlock
                {
                    Text = n.ToString(PInv),
                    Width = 13,
                    FontSize = 10,
                    TextAlignment = TextAlignment.Center,
                    Foreground = on ? B("HnSelDim") : B("HnInkOff"),
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 6, 0)
                };
                DockPanel.SetDock(num, Dock.Left);
                row.Children.Add(num);

                // The dot is transparent rather than absent when nothing changed, so it still
                // takes its width and margin and the counts line up across rows.
                bool touched = _changed.Contains(id);
                var dot = new WpfEllipse
                {
                    Width = 6,
                    Height = 6,
                    Fill = touched ? B("HnAmber") : Brushes.Transparent,
                    Margin = new Thickness(6, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    ToolTip = touched ? "You changed something here" : null
                };
                // Of the two parts docked right, the dot is added first, so it sits at the far
                // right and the count sits just inside it.
                DockPanel.SetDock(dot, Dock.Right);
                row.Children.Add(dot);

                var count = new TextBlock
                {
                    Text = Count(id, false),
                    FontSize = 10.5,
                    VerticalAlignment = VerticalAlignment.Center,
                    Foreground = on ? B("HnSelDim") : B("HnInk3")
                };
                DockPanel.SetDock(count, Dock.Right);
                row.Children.Add(count);

                // The label is added last and not docked, so LastChildFill gives it the leftover
                // width and it trims with an ellipsis instead of pushing the count aside.
                row.Children.Add(new TextBlock
                {
                    Text = s[1],
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    VerticalAlignment = VerticalAlignment.Center,
                    FontSize = 11.5,
                    FontWeight = FontWeights.Normal,
                    Foreground = on ? B("HnSelInk") : B("HnInk")
                });

                var btn = new Button
                {
                    Style = (Style)FindResource("PeRail"),
                    Content = row,
                    Background = on ? B("HnSel") : Brushes.Transparent
                };
                // The "rail" key is what PointAt finds when the pointer is anywhere inside this
                // button, including over its inner text.
                SetG(btn, "rail");
                // id is declared inside the loop, so each lambda navigates to its own section.
                btn.Click += (o, e) => Go(id);
                list.Children.Add(btn);
            }

            // The mode label is docked right, and the "Sections" title fills the rest of the
            // header.
            var head = new DockPanel { Height = 24, LastChildFill = true };
            var mode = new TextBlock
            {
                Text = Advanced ? "Advanced" : "Basics",
                FontSize = 11,
                Foreground = B("HnInk3"),
                VerticalAlignment = VerticalAlignment.Center
            };
            DockPanel.SetDock(mode, Dock.Right);
            head.Children.Add(mode);
            head.Children.Add(new TextBlock
            {
                Text = "Sections",
                FontSize = 11.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = B("HnInk"),
                VerticalAlignment = VerticalAlignment.Center
            });

            // The frame stacks a header band with a one-pixel bottom rule over the list of section
            // buttons.
            _railBox.Children.Add(new Border
            {
                Background = B("HnPanel"),
                BorderBrush = B("HnEdge"),
                BorderThickness = new Thickness(1),
                Child = new StackPanel
                {
                    Children =
                    {
                        new Border
                        {
                            Background = B("HnHeader"),
                            BorderBrush = B("HnEdge"),
                            BorderThickness = new Thickness(0, 0, 0, 1),
                            Padding = new Thickness(8, 0, 8, 0),
                            Child = head
                        },
                        list
                    }
                }
            });
        }

        /// <summary>
        /// Footer state comes from the section order on each call. If _sec is not in the list, at
        /// becomes ids.Count, so Back stays enabled and Next is disabled. For example, with three
        /// sections and the second one current, at is 1, Back is enabled, and Next reads "Next: "
        /// plus the third section's name.
        /// </summary>
        private void RenderFoot()
        {
            List<string> ids = Secs().Select(s => s[0]).ToList();
            int at = ids.IndexOf(_sec);
            if (at < 0) at = ids.Count;
            BackBtn.IsEnabled = at > 0;
            bool more = at >= 0 && at < ids.Count - 1;
            NextBtn.IsEnabled = more;
            NextBtn.Content = more ? "Next: " + SecName(ids[at + 1]) + " ›" : "Next ›";
            // Back and Next share the key "back", so they show the same guide text.
            SetG(BackBtn, "back");
            SetG(NextBtn, "back");
            SetG(CancelBtn, "cancel");
            SetG(SaveBtn, "prim");
            SaveBtn.Content = IsNew ? "Add the Piece" : "Save";

            // An existing piece can always be saved from here; only a new piece needs NameOk to
            // pass first.
            bool ok = NameOk(out string why);
            SaveBtn.IsEnabled = !IsNew || ok;

            // For example, one size and three variants give "1 size, 3 variants".
            int variants = Variants();
            string tally = _sizes.Count.ToString() + (_sizes.Count == 1 ? " size" : " sizes") + ", "
                         + variants.ToString() + (variants == 1 ? " variant" : " variants");
            string line;
            // A message from Say takes the place of the status line until a later Say replaces it.
            if (_said != null)
                line = _said;
            else if (IsNew)
                line = SecName(_sec) + " · " + tally + " · " + (ok ? "ready to add" : "Add the Piece needs a shelf, a name and a shape");
            else
                line = SecName(_sec) + " · " + tally + " · the library's own record; Save keeps every size's id, so pieces already drawn keep theirs.";
            FootLine.Text = line;
            FootLine.ToolTip = line;
            // The dot turns amber when the last Say was marked bad, or when a new piece has a
            // typed name that NameOk rejects. An empty name on its own leaves it green.
            StateDot.Fill = (_said != null && _saidBad) || (IsNew && _name.Trim().Length > 0 && !ok) ? B("HnAmber") : B("HnOk");
        }

        private void Say(string s, bool bad)
        {
            _said = s;
            _saidBad = bad;
            RenderFoot();
        }

        /// <summary>
        /// A null target is ignored, so callers can tag controls that may not exist yet.
        /// </summary>
        private static void SetG(DependencyObject o, string g)
        {
            if (o != null) o.SetValue(GProperty, g);
        }

        /// <summary>
        /// The visual parent is tried first. Elements with no visual parent fall back to the
        /// logical tree, so the climb does not stop early.
        /// </summary>
        private static DependencyObject Up(DependencyObject d)
        {
            if (d == null) return null;
            if (d is Visual || d is System.Windows.Media.Media3D.Visual3D)
            {
                DependencyObject parent = VisualTreeHelper.GetParent(d);
                if (parent != null) return parent;
            }
            return LogicalTreeHelper.GetParent(d);
        }

        /// <summary>
        /// Climbs at most 64 steps, stopping at the window itself, and acts only on the first
        /// element that carries a key. A sticky refusal holds while that element's key matches it.
        /// A different key clears the refusal and shows that key's guide, because Refuse left
        /// _shownKey equal to the sticky key. Guide is skipped when the key is already showing, so
        /// moving the pointer does not rebuild the inlines.
        /// </summary>
        private void PointAt(DependencyObject d)
        {
            for (int hops = 0; d != null && hops < 64 && !ReferenceEquals(d, this); hops++, d = Up(d))
            {
                string key = d.GetValue(GProperty) as string;
                if (key == null) continue;
                if (_sticky != null)
                {
                    if (_sticky == key) return;
                    _sticky = null;
                }
                if (key != _shownKey) Guide(key);
                return;
            }
        }

        private void Guide(string key)
        {
            _shownKey = key;
            GuideLine.Inlines.Clear();
            // A null key asks for the "none" text. The selected size's kind goes along with it, or
            // null when that size has no spec.
            AddGuide(AssemblerGuide.For(key ?? "none", Sel().Spec == null ? null : Sel().Spec.Kind), null);
        }

        /// <summary>
        /// Setting both fields pins the message to the control keyed stickTo until the pointer
        /// reaches a control with another key. The amber tone or the fixed red colours the whole
        /// text, including any bold lead-in.
        /// </summary>
        private void Refuse(string text, string stickTo, bool amber)
        {
            _sticky = stickTo;
            _shownKey = stickTo;
            GuideLine.Inlines.Clear();
            AddGuide(text, amber ? B("HnAmber") : Hex("#CB6A5E"));
        }

        /* A leading <b>…</b> becomes a bold lead-in; the rest is plain. */
        private void AddGuide(string text, Brush tone)
        {
            string rest = text ?? "";
            int open = rest.IndexOf("<b>", StringComparison.Ordinal);
            int close = rest.IndexOf("</b>", StringComparison.Ordinal);
            // Only a tag at the very start counts. For example, "<b>Shelf.</b> Pick one" gives a
            // bold "Shelf." and then a plain " Pick one". Substring(3, close - 3) takes the text
            // between the tags, and close + 4 skips past "</b>". A tag anywhere else, or one with
            // no closing tag, is shown as written.
            if (open == 0 && close > open)
            {
                GuideLine.Inlines.Add(new Run(rest.Substring(3, close - 3)) { FontWeight = FontWeights.SemiBold, Foreground = tone ?? B("HnInk") });
                rest = rest.Substring(close + 4);
            }
            // With a tone, both runs take that brush. Without one, the lead-in uses the ink brush
            // and the rest is grey.
            GuideLine.Inlines.Add(new Run(rest) { Foreground = tone ?? Hex("#AFAFAF") });
        }

        private void Keys(object sender, KeyEventArgs e)
        {
            // Any exception is only logged, so a failing shortcut cannot escape the key handler.
            try
            {
                // Alt combinations arrive as Key.System with the real key in SystemKey; without
                // this, Alt+digit would never match.
                Key key = e.Key == Key.System ? e.SystemKey : e.Key;
                bool alt = (Keyboard.Modifiers & ModifierKeys.Alt) == ModifierKeys.Alt;
                bool ctrl = (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;
                // The digit is zero-based, so Alt+1 gives 0 and Alt+9 gives 8, from either the top
                // row or the numpad.
                int digit = key >= Key.D1 && key <= Key.D9 ? key - Key.D1
                          : key >= Key.NumPad1 && key <= Key.NumPad9 ? key - Key.NumPad1
                          : -1;
                // An Alt+digit beyond the number of sections is left unhandled but still returns,
                // so it never reaches the checks below.
                if (alt && digit >= 0)
                {
                    List<string[]> secs = Secs().ToList();
                    if (digit < secs.Count)
                    {
                        e.Handled = true;
                        Go(secs[digit][0]);
                    }
                    return;
                }
                // Ctrl+S runs the same save path as the Save button.
                if (ctrl && key == Key.S)
                {
                    e.Handled = true;
                    DoSave();
                    return;
                }
                // Esc first closes an open picker. Only an Esc with no picker open closes the
                // window.
                if (key == Key.Escape)
                {
                    e.Handled = true;
                    if (_picker != null)
                    {
                        _picker = null;
                        Render(false);
                        // Guide(null) resets _shownKey, so the next hover over any keyed control
                        // brings its guide back after this note.
                        Guide(null);
                        GuideLine.Text = "Esc closed the picker.";
                    }
                    else
                    {
                        Hn.CloseQuietly(this);
                    }
                }
            }
            catch (Exception ex)
            {
                Fault.Note("AssemblerWindow — a key", ex);
            }
        }

        private static Image PhotoImage(string path)
        {
            // Returns null for an empty path, a missing file, an empty cache result or a decode
            // error, so callers can show nothing instead of failing.
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
            try
            {
                ImageSource src = ImageCache.Get(path, 520);
                if (src == null) return null;
                var img = new Image { Source = src, Stretch = Stretch.Uniform, Margin = new Thickness(3) };
                RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.HighQuality);
                return img;
            }
            catch (Exception ex)
            {
                Fault.Note("AssemblerWindow — a photograph did not decode", ex);
                return null;
            }
        }

        private string PhotoFolder()
        {
            return LibraryHome.PhotoDir(LibraryHome.DomainOfItem(_def?.Id, _shelfId), Path.Combine(Db.LibraryRoot, "Photos"));
        }

        private string CodedPhoto(string target)
        {
            // Both photo paths finally write to whatever name PhotoTarget returns for this item,
            // shelf and the photos already held, not to their own candidate name.
            return LibraryHome.PhotoTarget(_def?.Id, _shelfId, _photos.Values, target);
        }

        private void PickPhoto(int slot)
        {
            var dlg = new OpenFileDialog
            {
                Filter = "Images (*.jpg;*.jpeg;*.png;*.gif;*.bmp)|*.jpg;*.jpeg;*.png;*.gif;*.bmp",
                Title = "Pick a photograph"
            };
            DialogStart.At(dlg, DialogStart.Library(LibraryHome.Kind.Photos));
            // Cancelling the dialog returns with nothing changed.
            if (dlg.ShowDialog(this) != true) return;
            try
            {
                string folder = PhotoFolder();
                string dest = Path.Combine(folder, Path.GetFileName(dlg.FileName));
                int n = 0;
                // When the name is taken, "Oak.jpg" becomes "Oak_1.jpg", then "Oak_2.jpg", and so
                // on. The loop also stops when the target is the chosen file itself, so a photo
                // already in the folder is reused rather than copied.
                while (File.Exists(dest) && !string.Equals(dest, dlg.FileName, StringComparison.OrdinalIgnoreCase))
                {
                    n++;
                    dest = Path.Combine(folder, Path.GetFileNameWithoutExtension(dlg.FileName) + "_" + n.ToString() + Path.GetExtension(dlg.FileName));
                }
                dest = CodedPhoto(dest);
                // The copy does not overwrite, so an existing file at the final name throws and is
                // reported through the catch below.
                if (!string.Equals(dest, dlg.FileName, StringComparison.OrdinalIgnoreCase))
                    File.Copy(dlg.FileName, dest, false);
                // This replaces any earlier photo in the slot and marks the current section as
                // changed, which updates the rail dot and the close guard's list.
                _photos[slot] = dest;
                Changed(_sec);
                Render(false);
                Guide("photo");
            }
            catch (Exception ex)
            {
                Fault.Note("AssemblerWindow — the photograph was not copied in", ex);
                Refuse("The photograph was not copied in: " + ex.Message, "photo", false);
            }
        }

        private void PastePhoto(int slot)
        {
            // A clipboard read that throws is logged and then handled like an empty clipboard.
            BitmapSource image = null;
            try
            {
                image = Clipboard.GetImage();
            }
            catch (Exception ex)
            {
                Fault.Note("AssemblerWindow — the clipboard gave no image", ex);
            }
            if (image == null)
            {
                Refuse("No image on the clipboard — right-click a picture in the browser, Copy image, then Paste.", "photo", false);
                return;
            }
            try
            {
                string folder = PhotoFolder();
                string dest;
                int n = 0;
                // The stem comes from the sanitized name, or "piece" when there is no name. The
                // first try is "stem_paste.png", then "stem_paste1.png", "stem_paste2.png", and so
                // on.
                string stem = BlockHarvester.Sanitize(_name.Trim().Length > 0 ? _name : "piece");
                do
                {
                    dest = Path.Combine(folder, stem + (n == 0 ? "_paste" : "_paste" + n.ToString()) + ".png");
                    n++;
                } while (File.Exists(dest));
                dest = CodedPhoto(dest);
                // FileMode.Create overwrites whatever is at the final name that CodedPhoto
                // returns.
                using (var fs = new FileStream(dest, FileMode.Create))
                {
                    var enc = new PngBitmapEncoder();
                    enc.Frames.Add(BitmapFrame.Create(image));
                    enc.Save(fs);
                }
                _photos[slot] = dest;
                Changed(_sec);
                Render(false);
                Guide("photo");
            }
            catch (Exception ex)
            {
                Fault.Note("AssemblerWindow — the pasted photograph was not written", ex);
                Refuse("Paste failed: " + ex.Message, "photo", false);
            }
        }

        private void Changed(string sec)
        {
            // An empty or null section id is ignored. The set feeds the rail dots and Unsaved.
            if (!string.IsNullOrEmpty(sec)) _changed.Add(sec);
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            DoSave();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Hn.CloseQuietly(this);
        }

        /* The close: the title, and the sections that must not be lost without a word. */
        private void GuardTheClose()
        {
            // The title is "Add a Piece" for a new piece, otherwise the trimmed piece name, or
            // "The Assembler" when there is no name.
            string title = IsNew ? "Add a Piece" : string.IsNullOrWhiteSpace(_def?.Name) ? "The Assembler" : _def.Name.Trim();
            // The guard gets the live Unsaved list and DoSave as its save action, and is kept so
            // that Finish can release it.
            _guard = Hn.GuardClose(this, title, () => Unsaved(), () => DoSave(), null);
        }

        /* The names of the sections with unsaved changes. */
        private List<string> Unsaved()
        {
            // Section labels come first, in rail order. Any other changed keys follow, with
            // "shape" and "seat" reported as the sizes section and unknown keys by their raw id,
            // skipping names already listed.
            var lines = new List<string>();
            foreach (string[] s in Secs()) if (_changed.Contains(s[0])) lines.Add(s[1]);
            foreach (string c in _changed)
            {
                string name = c == "shape" || c == "seat" ? SecName("sizes") : SecName(c);
                if (string.IsNullOrEmpty(name)) name = c;
                if (!lines.Contains(name)) lines.Add(name);
            }
            // For a new piece with a typed name, the essentials section goes first even if
            // untouched, so a typed name alone counts as something to lose.
            if (IsNew && _name.Trim().Length > 0 && !lines.Contains(SecName("ess"))) lines.Insert(0, SecName("ess"));
            return lines;
        }

        /* Close the window and release the guard's hold on it. */
        private void Finish(bool saved)
        {
            // The guard's hold is released first, then EndDialog closes the window with the saved
            // flag.
            if (_guard != null) _guard.Release();
            Hn.EndDialog(this, saved);
        }

        /* One place writes the piece, for both modes and every kind of row. */
        private bool DoSave()
        {
            // The name check is skipped once _made holds a card from an earlier attempt. Each
            // failing check jumps to the section that holds the problem and pins the refusal to
            // that control's key. The leading ✕ and spaces are trimmed from NameOk's reason.
            if (IsNew && _made == null && !NameOk(out string why))
            {
                Go("ess");
                Refuse((why ?? "").TrimStart('✕', ' ') + " Add the Piece needs a name of its own on the shelf.", "name", false);
                return false;
            }
            if (string.IsNullOrEmpty(_shelfId))
            {
                Go("ess");
                Refuse("Pick the shelf it goes on.", "shelf", false);
                return false;
            }
            // Validate returns an empty string for a good shape. The first bad size is selected
            // and reported by a one-based number; for example, index 2 gives "Size 3: …".
            for (int i = 0; i < _sizes.Count; i++)
            {
                string bad = FurnitureShapes.Validate(_sizes[i].Spec);
                if (bad.Length > 0)
                {
                    _sel = i;
                    Go("sizes");
                    Refuse("Size " + (i + 1).ToString() + ": " + bad, "picked", false);
                    return false;
                }
            }
            try
            {
                string shelf = ShelfName();
                List<BlockSize> rows = FurnitureAssembler.ToRows(_sizes, _fins, shelf);
                // The copy leaves _props untouched and ignores case, so writing "brand" replaces
                // an existing "Brand" entry instead of adding a second one.
                var props = new Dictionary<string, string>(_props, StringComparer.OrdinalIgnoreCase);
                // The YourOwn maker is stored as an empty brand.
                props["brand"] = _maker == YourOwn ? "" : _maker;
                props["product_type"] = _type ?? "";
                props["material"] = _mat ?? "";
                props["install_notes"] = _notes ?? "";
                props["page_url"] = _page ?? "";
                props["datasheet_url"] = _sheet ?? "";

                // Each finish in use is added unless it is empty, one of the piece's own finishes,
                // or already listed in any letter case.
                List<string> finishes = FurnitureFinishes.Split(P("finish"));
                foreach (string f in _fins)
                {
                    if (f.Length > 0 && !IsOwn(f) && !finishes.Any(x => string.Equals(x, f, StringComparison.OrdinalIgnoreCase)))
                        finishes.Add(f);
                }
                // For an existing piece with no finish added, the stored string is kept exactly as
                // written. Otherwise the list is joined with ", ".
                props["finish"] = IsNew
                    ? string.Join(", ", finishes.ToArray())
                    : finishes.Count == FurnitureFinishes.Split(P("finish")).Count ? P("finish") : string.Join(", ", finishes.ToArray());
                props["finish_own"] = string.Join("\n", _own.ToArray());

                // Photos go in slot order, skipping empty slots, followed by the extras. The first
                // photo becomes the primary one, and -1 means there is none.
                var photos = new List<string>();
                for (int i = 0; i < PhotoSlots.Length; i++)
                {
                    if (_photos.TryGetValue(i, out string photo) && !string.IsNullOrEmpty(photo)) photos.Add(photo);
                }
                photos.AddRange(_photoExtra);

                BlockDef target = _def;
                bool created = false;
                if (IsNew)
                {
                    // The card is created only once. _made keeps it across retries, and created
                    // records whether this call made it.
                    if (_made == null)
                    {
                        string id = Db.CreateDataCard(_shelfId, _name.Trim(), (_desc ?? "").Trim(), "furniture", null, null);
                        if (string.IsNullOrEmpty(id))
                        {
                            Refuse("The piece could not be created.", "prim", false);
                            return false;
                        }
                        _made = new BlockDef { Id = id, CategoryId = _shelfId, Name = _name.Trim(), Description = (_desc ?? "").Trim() };
                        created = true;
                    }
                    target = _made;
                }

                // Units default to "unitless" when the target has none.
                var input = new LibraryItemSave.Input
                {
                    Name = _name.Trim(),
                    CategoryId = _shelfId,
                    Description = (_desc ?? "").Trim(),
                    Units = target.Units ?? "unitless",
                    Props = props,
                    Attrs = new Dictionary<string, string>(),
                    Sizes = rows,
                    Photos = photos,
                    PrimaryPhoto = photos.Count > 0 ? 0 : -1
                };
                // The target's attributes are copied with null keys and values turned into empty
                // strings.
                if (target.Attrs != null)
                {
                    foreach (KeyValuePair<string, string> kv in target.Attrs)
                        input.Attrs[kv.Key ?? ""] = kv.Value ?? "";
                }

                bool ok;
                string err;
                // This inner try makes a throwing Apply follow the same path as a false result,
                // including the take-back.
                try
                {
                    ok = LibraryItemSave.Apply(target, input, out _, out err);
                }
                catch (Exception ex)
                {
                    ok = false;
                    err = ex.Message;
                    Fault.Note("AssemblerWindow — the piece's write", ex);
                }
                if (!ok)
                {
                    // Only a card made by this call is removed, and the message then says nothing
                    // was added.
                    if (created) TakeBack();
                    Refuse((err ?? "Could not save.") + (created ? " Nothing was added." : ""), "prim", false);
                    return false;
                }
                // Result is set before Finish ends the dialog.
                Result = target;
                Finish(true);
                return true;
            }
            catch (Exception ex)
            {
                Fault.Note("AssemblerWindow — the piece was not saved", ex);
                Refuse("Not saved — " + ex.Message, "prim", false);
                return false;
            }
        }

        /* A piece created by this save is removed again when its write failed. */
        private void TakeBack()
        {
            // _made is cleared only when the delete succeeds. If the delete fails, the card stays
            // in _made and the next save writes to it instead of creating another.
            if (_made == null) return;
            try
            {
                Db.DeleteBlock(_made.Id);
                _made = null;
            }
            catch (Exception ex)
            {
                Fault.Note("AssemblerWindow — the half-made piece was not taken back; Add reuses it", ex);
            }
        }
    }
}
