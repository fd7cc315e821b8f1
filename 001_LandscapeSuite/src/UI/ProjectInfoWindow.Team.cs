/*
 * Builds the Team pane of the project info window: an editable list of people with initials faces
 * and role chips, a two-column party area, and a strip naming the project image. BuildTeam calls
 * LoadTeam, reads the current title block once into _tbForLogos for LogoSays to use later, then
 * creates the host panels and fills them through the Paint methods. Each Paint method clears its
 * host and rebuilds it from the model (_people, the parties, _image), so every edit changes the
 * model in place, calls PeopleTouched and then repaints. Amber marks a value that differs from
 * what it was when the window opened (_image0 for the image, _savedLogos for each party's logo).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace LandscapeSuite.UI
{
    public partial class ProjectInfoWindow : Window
    {
        // ── TEAM — who works on this project ─────────────────────────────

        /// <summary>
        /// Builds the team pane: the people list, the party logos and the project image.
        /// </summary>
        private void BuildTeam()
        {
            LoadTeam();
            // What the title block itself is taught is read once, here, before anything is built.
            try { _tbForLogos = LandscapeSuite.Core.TitleBlocks.TbStore.Current(); }
            catch (Exception ex) {                            // says so — never leave the cards wrong without a word.
                // On failure the field is set to null, so LogoSays reports that no block is
                // taught; the fault is noted and not rethrown, so the rest of the pane is still
                // built.
                _tbForLogos = null;
                LandscapeSuite.Core.Fault.Note("ProjectInfoWindow.BuildTeam — the title block was not read; the cards say no block is taught", ex);
            }
            // The pane is emptied first, so building it again replaces the old controls instead of
            // stacking a second set under them.
            PaneTeam.Children.Clear();
            // The host must exist before PaintPeople, which clears and refills it; FocusLast later
            // walks its children as well.
            _peopleHost = new StackPanel();
            PaintPeople();
            // The list scrolls vertically once it grows past PeopleListMax; horizontal scrolling
            // is off so rows take the viewer's width, and the viewer itself is not focusable, so
            // Tab goes straight to the boxes inside it.
            var list = new ScrollViewer {
                Content = _peopleHost, MaxHeight = PeopleListMax, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, Focusable = false
            };
            var peopleBody = new StackPanel { Margin = new Thickness(8, 0, 8, 6) };
            peopleBody.Children.Add(list);
            // With no project loaded (_p null) the line reads "On this project" instead of a
            // project code.
            peopleBody.Children.Add(new TextBlock {
                Text = "On " + (_p == null ? "this project" : _p.Code) + " Now · who has which drawing open waits for Many Seats",
                FontSize = 11, Foreground = Hn.Br(this, "HnInkOff"), Margin = new Thickness(0, 5, 0, 0)
            });
            // Appends a blank person, marks the window changed, repaints the list, then FocusLast
            // puts the caret in the new row's name box.
            var add = Hn.BtnSmall(this, "＋ Add a Person", () => {
                _people.Add(new LandscapeSuite.Core.TitleBlocks.TbPerson { Name = "" });     // type the name in the box itself, on the line it landed on
                PeopleTouched();
                PaintPeople();
                FocusLast(list);
            });
            // The count shows only above five people, so 6 people gives "6 people" and 5 or fewer
            // gives an empty string; it is worked out once, while the pane is built.
            PaneTeam.Children.Add(Pad(Hn.Titled(this, "People", _people.Count > 5 ? _people.Count + " people" : "", null, peopleBody, add)));

            // Three columns: two equal star columns share the width, with a fixed 8-unit gutter
            // between them.
            _partyHost = new Grid();
            _partyHost.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            _partyHost.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
            _partyHost.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            PaintParties();
            var partyScroll = new ScrollViewer {
                Content = _partyHost, MaxHeight = PartyAreaMax, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, Focusable = false, Margin = new Thickness(0, 0, 0, 8)
            };
            PaneTeam.Children.Add(partyScroll);

            // The line is created before PaintImage runs, because PaintImage does nothing while it
            // is null.
            _imageLine = new TextBlock { FontSize = 11.5, Foreground = Hn.Br(this, "HnInk2"), TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
            PaintImage();
            var pick = Hn.BtnSmall(this, "Change…", () => {
                var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "Pictures|*.png;*.jpg;*.jpeg;*.bmp;*.tif|All files|*.*" };
                DialogStart.At(dlg, DialogStart.ProjectFolder());
                // The path is taken only when the dialog returns true; a cancel (false or null)
                // leaves _image as it was.
                if (dlg.ShowDialog(this) == true) { _image = dlg.FileName; PeopleTouched(); PaintImage(); }
            });
            // The right-docked button is added first and the left-docked label second, so
            // _imageLine, added last, fills the width left over and is cut with an ellipsis when
            // the name is long.
            var imageStrip = new DockPanel { LastChildFill = true, Height = 28 };
            DockPanel.SetDock(pick, Dock.Right);
            pick.VerticalAlignment = VerticalAlignment.Center;
            imageStrip.Children.Add(pick);
            var imageLabel = new TextBlock { Text = "Project Image", FontSize = 11.5, FontWeight = FontWeights.SemiBold, Foreground = Hn.Br(this, "HnInk"), Width = 100, VerticalAlignment = VerticalAlignment.Center };
            DockPanel.SetDock(imageLabel, Dock.Left);
            imageStrip.Children.Add(imageLabel);
            imageStrip.Children.Add(_imageLine);
            PaneTeam.Children.Add(new Border { Child = imageStrip, Padding = new Thickness(8, 0, 6, 0), Background = Hn.Br(this, "HnPanel"), BorderBrush = Hn.Br(this, "HnEdge"), BorderThickness = new Thickness(1) });
        }

        private void PaintImage()
        {
            // Guards against a call made before BuildTeam has created the line.
            if (_imageLine == null) return;
            _imageLine.Text = string.IsNullOrEmpty(_image) ? "None yet · the Project Image brick prints empty" : System.IO.Path.GetFileName(_image) + " · prints in the Project Image brick";
            _imageLine.ToolTip = string.IsNullOrEmpty(_image) ? null : _image;
            // Null and "" are treated alike through ?? "", so clearing an image that was never set
            // stays in the normal colour.
            _imageLine.Foreground = (_image ?? "") != (_image0 ?? "") ? Hn.Br(this, "HnAmber") : Hn.Br(this, "HnInk2");
        }

        // ── the little faces ─────────────────────────────────────────────

        private static string Initials(string n)
        {
            // Dots are removed and the name is split on spaces; the first letters of the first and
            // last words are used, so "Ab. Cd Ef" gives "AE" and a single word "ab" gives "A".
            var parts = (n ?? "").Replace(".", "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // A null, empty or all-space name shows "?".
            if (parts.Length == 0) return "?";
            string first = parts[0].Substring(0, 1), last = parts.Length > 1 ? parts[parts.Length - 1].Substring(0, 1) : "";
            return (first + last).ToUpperInvariant();
        }

        /// <summary>
        /// The default size is 26; the people list uses 22.
        /// </summary>
        private Border Face(string name) { return Face(name, 26); }

        /// <summary>
        /// A corner radius of half the size turns the square into a circle; below 26 the initials
        /// drop to 9.5 so they fit the smaller face.
        /// </summary>
        private Border Face(string name, double d) => new Border {
            Width = d, Height = d, CornerRadius = new CornerRadius(d / 2),
            Background = Hn.Br(this, "HnSel"), BorderBrush = Hn.Br(this, "HnEdge"), BorderThickness = new Thickness(1), VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock { Text = Initials(name), FontSize = d < 26 ? 9.5 : 10.5, FontWeight = FontWeights.SemiBold, Foreground = Hn.Br(this, "HnInk"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
        };

        /// <summary>
        /// Builds a face followed by the name and, under it, the roles joined with " · ".
        /// </summary>
        private FrameworkElement PersonLine(string name, string roles)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6), Children = { Face(name) } };
            var text = new StackPanel { Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            text.Children.Add(new TextBlock { Text = name, FontSize = 11.5, Foreground = Hn.Br(this, "HnInk") });
            text.Children.Add(new TextBlock { Text = string.Join(" · ", RoleList(roles).ToArray()), FontSize = 10.5, Foreground = Hn.Br(this, "HnInk3") });
            row.Children.Add(text);
            return row;
        }

        private static List<string> RoleList(string roles)
        {
            var all = new List<string>();
            // Roles are split on ';', trimmed, and blank pieces dropped, so "Drawn By; ;Team "
            // gives "Drawn By" and "Team"; null gives an empty list.
            foreach (string piece in (roles ?? "").Split(';')) if (piece.Trim().Length > 0) all.Add(piece.Trim());
            return all;
        }

        private void PaintPeople()
        {
            // Every row is rebuilt on each call, so closures below hold the person object itself
            // rather than a row or an index.
            _peopleHost.Children.Clear();
            if (_people.Count == 0) { var none = Hn.Hint(this, "No one yet: add the people the title block names."); none.Margin = new Thickness(0, 6, 0, 2); _peopleHost.Children.Add(none); }
            for (int i = 0; i < _people.Count; i++)
            {
                var person = _people[i];
                var row = new DockPanel { LastChildFill = true };
                // The closure captures this iteration's person, so the one whose row was pressed
                // is removed, whatever its position now is.
                var remove = Hn.BtnSmall(this, "✕", () => { _people.Remove(person); PeopleTouched(); PaintPeople(); });   // its Roles are taken with it
                remove.VerticalAlignment = VerticalAlignment.Center;
                remove.ToolTip = "Take " + (string.IsNullOrEmpty(person.Name) ? "this person" : person.Name) + " off the list (issued revisions keep the names they went out with).";
                DockPanel.SetDock(remove, Dock.Right);
                row.Children.Add(remove);
                var face = Face(person.Name, 22);
                face.Margin = new Thickness(0, 0, 8, 0);
                DockPanel.SetDock(face, Dock.Left);
                row.Children.Add(face);
                // A name edit updates the model and the face's initials directly without
                // repainting, so the box being typed in keeps its focus.
                var name = Hn.Box(this, person.Name, v => { person.Name = v; ((TextBlock)face.Child).Text = Initials(v); PeopleTouched(); });
                name.Width = 190; name.Height = 22; name.VerticalAlignment = VerticalAlignment.Center;
                System.Windows.Automation.AutomationProperties.SetName(name, "Person's Name");
                Hn.Placeholder(this, name, "the name it prints");
                DockPanel.SetDock(name, Dock.Left);
                row.Children.Add(name);
                // Only the person held in _rolesEdit, compared by reference, gets a roles text
                // box; every other row shows chips.
                if (ReferenceEquals(_rolesEdit, person))
                {
                    var roles = Hn.Box(this, person.Roles, v => { person.Roles = v; PeopleTouched(); });
                    roles.Height = 22; roles.Margin = new Thickness(8, 0, 8, 0); roles.VerticalAlignment = VerticalAlignment.Center;
                    Hn.Placeholder(this, roles, "the roles they usually take — Drawn By; Team");
                    // Repainting is deferred so the row is not torn down while its own focus
                    // change is still running; the reference check keeps a stale box from clearing
                    // an edit target that has since moved to someone else.
                    roles.LostKeyboardFocus += (s, e) => { if (ReferenceEquals(_rolesEdit, person)) { _rolesEdit = null; Dispatcher.BeginInvoke(new Action(PaintPeople)); } };
                    row.Children.Add(roles);
                    // Focus is queued at Input priority because the new box is not in the visual
                    // tree yet; the caret goes to the end of the text.
                    Dispatcher.BeginInvoke(new Action(() => { roles.Focus(); roles.CaretIndex = roles.Text.Length; }), System.Windows.Threading.DispatcherPriority.Input);
                }
                else
                {
                    // The transparent background makes the whole panel respond to the mouse,
                    // including the gaps between chips.
                    var wrap = new WrapPanel { Margin = new Thickness(8, 0, 8, 0), Cursor = System.Windows.Input.Cursors.Hand, Background = Brushes.Transparent, VerticalAlignment = VerticalAlignment.Center, ToolTip = "Press to type the roles they usually take" };
                    var list = RoleList(person.Roles);
                    if (list.Count == 0) wrap.Children.Add(new TextBlock { Text = "＋ Roles", FontSize = 10.5, Foreground = Hn.Br(this, "HnInk3") });
                    foreach (string r in list) { var chip = Hn.Chip(this, r, false); chip.Margin = new Thickness(0, 0, 4, 0); wrap.Children.Add(chip); }
                    // A click makes this person the edit target and repaints, which swaps the
                    // chips for a text box.
                    wrap.MouseLeftButtonUp += (s, e) => { _rolesEdit = person; PaintPeople(); };
                    row.Children.Add(wrap);
                }
                // The fixed height of 31 keeps a row the same height whether it shows chips or a
                // text box.
                _peopleHost.Children.Add(new Border { Child = row, BorderBrush = Hn.Br(this, "HnRowLine"), BorderThickness = new Thickness(0, 0, 0, 1), Height = 31 });
            }
        }

        private void FocusLast(ScrollViewer list)
        {
            // Deferred at Input priority so the repainted rows exist before the search; it walks
            // back from the last row and focuses the first TextBox in that row, which is the name
            // box because it is added before the roles box.
            Dispatcher.BeginInvoke(new Action(() => {
                if (list != null) list.ScrollToBottom();
                for (int i = _peopleHost.Children.Count - 1; i >= 0; i--)
                {
                    // Children that are not a Border holding a DockPanel are skipped.
                    if (!(_peopleHost.Children[i] is Border border) || !(border.Child is DockPanel dp)) continue;
                    foreach (object child in dp.Children) if (child is TextBox tb) { tb.Focus(); return; }
                }
            }), System.Windows.Threading.DispatcherPriority.Input);
        }

        // ── party logos ──────────────────────────────────────────────────

        /// <summary>What this Party's logo is to the block chosen: which box it lands in, so it says so.</summary>
        private string LogoSays(LandscapeSuite.Core.TitleBlocks.TbParty q)
        {
            // A blank role reads "Party" in the text.
            string role = string.IsNullOrWhiteSpace(q.Role) ? "Party" : q.Role.Trim();
            if (_tbForLogos == null) return "logo → no office block taught yet · it prints its words only";
            // The box is looked up with the role as stored, while the text uses the trimmed role.
            var box = LandscapeSuite.Core.TitleBlocks.TbProjectWords.LogoBoxFor(_tbForLogos, q.Role);
            string paper = string.IsNullOrWhiteSpace(_tbForLogos.Paper) ? "block" : _tbForLogos.Paper.Trim();
            // Sizes print with one decimal in invariant culture, so a 40 by 25 box reads "40.0 ×
            // 25.0 mm".
            return box == null
                ? "logo → no logo box on your " + paper + " · it prints its words only"
                : "logo → the " + role + "'s Logo box · " + box.W.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " × " + box.H.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " mm";
        }

        /// <summary>
        /// The logo decoded 160 pixels wide.
        /// null when there is nothing to show: no file yet, or one moved or rubbished since.
        /// </summary>
        private System.Windows.Media.ImageSource LogoPicture(string logo)
        {
            try
            {
                // The stored logo is resolved to a full path for the project's Id, or for "" when
                // no project is loaded.
                string path = LandscapeSuite.Core.TitleBlocks.TbProjectWords.FullPath(_p == null ? "" : _p.Id, logo);
                // A missing file returns null with no fault noted; only a failed read or decode is
                // noted below.
                if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path)) return null;
                var img = new System.Windows.Media.Imaging.BitmapImage();
                img.BeginInit();
                // OnLoad reads the whole file during EndInit.
                img.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;  // no lock left on the file
                // Skipping the image cache means a file replaced at the same path is read again
                // rather than served stale.
                img.CreateOptions = System.Windows.Media.Imaging.BitmapCreateOptions.IgnoreImageCache;
                // Decoding at 160 pixels wide keeps memory small; the height follows the picture's
                // own proportions.
                img.DecodePixelWidth = 160;
                img.UriSource = new Uri(path);
                img.EndInit();
                // Freezing makes the bitmap read-only, so it can be shared and drawn without
                // further changes.
                img.Freeze();
                return img;
            }
            catch (Exception ex)                              // says so — a logo that will not show must not pass for none.
            { LandscapeSuite.Core.Fault.Note("ProjectInfoWindow — a party's logo was not shown", ex); return null; }
        }

        /// <summary>Asks for a picture file and sets it as this Party's logo.</summary>
        private void PickLogo(LandscapeSuite.Core.TitleBlocks.TbParty q)
        {
            // The dialog title names the party's role, or "Party" when the role is blank.
            var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "Pictures|*.png;*.jpg;*.jpeg;*.bmp;*.tif;*.tiff;*.gif|All files|*.*", Title = "Add a Logo · " + (string.IsNullOrWhiteSpace(q.Role) ? "Party" : q.Role) };
            DialogStart.At(dlg, DialogStart.ProjectFolder());
            // A cancelled dialog leaves the logo as it was.
            if (dlg.ShowDialog(this) != true) return;
            q.Logo = dlg.FileName;                            // the chosen file's own location
            PeopleTouched();
            PaintParties();
        }

        private void RemoveLogo(LandscapeSuite.Core.TitleBlocks.TbParty q)
        {
            q.Logo = "";                                     // the file itself stays wherever it is
            PeopleTouched();
            PaintParties();
        }

        // The logo this Party had when the window opened — the amber test measures against it.
        private string LogoWas(LandscapeSuite.Core.TitleBlocks.TbParty q)
        {
            // Saved logos are keyed by the slug of the role; a party with no entry counts as
            // having had no logo, so any logo set on it reads as changed.
            if (!_savedLogos.TryGetValue(LandscapeSuite.Core.TitleBlocks.TbProjectWords.Slug(q.Role), out string here))
                return "";
            return here;
        }

        /// <summary>
        /// A box the logo is fitted into: press to pick one; with a logo shown, right-click to
        /// change or remove it.
        /// </summary>
        private Border LogoSlot(LandscapeSuite.Core.TitleBlocks.TbParty q)
        {
            // A null here covers two cases: no logo set, or a logo set whose file could not be
            // found or shown.
            var shown = string.IsNullOrEmpty(q.Logo) ? null : LogoPicture(q.Logo);
            var slot = new Border {
                Width = 64, Height = 52, BorderBrush = Hn.Br(this, "HnEdge"), BorderThickness = new Thickness(1),
                Cursor = System.Windows.Input.Cursors.Hand, VerticalAlignment = VerticalAlignment.Top,
                Background = shown != null ? Brushes.White : Hn.Br(this, "HnSunken")   // the picture's own colours need a clean paper
            };
            System.Windows.Automation.AutomationProperties.SetName(slot, (string.IsNullOrWhiteSpace(q.Role) ? "Party" : q.Role) + "'s Logo");
            if (shown != null)
            {
                slot.Child = new System.Windows.Controls.Image { Source = shown, Stretch = System.Windows.Media.Stretch.Uniform, Margin = new Thickness(3) };
                slot.ToolTip = "The logo, fitted into its box keeping its shape · press to change it, right-click to remove it";
                var menu = new ContextMenu();
                var change = new MenuItem { Header = "Change…" };  change.Click += (s, e) => PickLogo(q);
                var drop = new MenuItem { Header = "Remove the Logo" };  drop.Click += (s, e) => RemoveLogo(q);
                menu.Items.Add(change);  menu.Items.Add(drop);
                slot.ContextMenu = menu;
            }
            else
            {
                // A logo that is set but could not be shown names its path in the tooltip.
                if (!string.IsNullOrEmpty(q.Logo)) slot.ToolTip = q.Logo + " was not found · press to pick it again";
                slot.Child = new TextBlock { Text = "Add a Logo…", FontSize = 10.5, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, Foreground = Hn.Br(this, "HnSelInk"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 4, 0) };
            }
            // A left click picks a file in both states, so on a shown logo it does the same as the
            // Change menu item.
            slot.MouseLeftButtonUp += (s, e) => PickLogo(q);
            // amber where the logo is not what it was when the window opened.
            if (!string.Equals(q.Logo ?? "", LogoWas(q), StringComparison.Ordinal))
                slot.BorderBrush = Hn.Br(this, "HnAmber");
            return slot;
        }
    }
}
