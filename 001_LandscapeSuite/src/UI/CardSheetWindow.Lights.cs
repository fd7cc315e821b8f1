/*
 * Builds the lighting parts of the card window: an article-codes table, and a project-tier frame
 * with its own size, head, left picture column, code list and editable property table.
 * LightProjectFrame and LightProjectSize apply one gate: not soft, not placement mode, a
 * definition loaded, job tier, root category "Lighting"; the frame also needs card mode. The left
 * column stores its picture host in _lpPic and its caption in _lpGloss. Hovering a row in the
 * codes group calls LpPointAt, which redraws both for that variant. Choosing a tab stores the view
 * word in _lpView and rebuilds the body. Property boxes read through LP and write straight back
 * into _cProps.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using LandscapeSuite.Core;
using LandscapeSuite.Data;
using LandscapeSuite.Drawing;
using AcGe = Autodesk.AutoCAD.Geometry;
using WpfButton = System.Windows.Controls.Button;
using WpfTextBox = System.Windows.Controls.TextBox;
using WpfComboBox = System.Windows.Controls.ComboBox;
using WpfCheckBox = System.Windows.Controls.CheckBox;
using WinForms = System.Windows.Forms;

namespace LandscapeSuite.UI
{
    public partial class CardSheetWindow
    {
        // The articles table: one column per property that any code fills, one row per code.
        void LoadLightTab(List<LightVariant> vars)
        {
            // Clearing children, rows and columns first lets the table be rebuilt on every call.
            // Without it the definitions and cells of an earlier load would pile up in the grid.
            LightRows.Children.Clear();
            LightRows.RowDefinitions.Clear();
            LightRows.ColumnDefinitions.Clear();

            var cols = new List<KeyValuePair<string, Func<LightVariant, string>>>();
            // A column is kept only if at least one variant has a non-empty value for it, and the
            // call order below fixes the column order. If no variant has an IK value, there is no
            // IK column. The first kept column gets the green, semibold styling.
            Action<string, Func<LightVariant, string>> col = (h, get) =>
            {
                if (vars.Any(v => !string.IsNullOrEmpty(get(v))))
                    cols.Add(new KeyValuePair<string, Func<LightVariant, string>>(h, get));
            };
            col("Code", v => v.Code);
            // The label column gets an empty header, so its head cell shows nothing.
            col("", v => v.Label);
            col("Power", v => v.Wattage);
            col("Output", v => v.Lumen);
            col("CCT", v => v.Cct);
            col("CRI", v => v.Cri);
            col("Beam", v => v.Beam);
            col("IP", v => v.Ip);
            col("IK", v => v.Ik);
            col("Finish", v => v.Finish);
            col("Dimensions", v => v.Dims);
            col("Mounting", v => v.Mounting);

            for (int c = 0; c < cols.Count; c++)
                LightRows.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Row 0 holds the upper-cased headers.
            LightRows.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            for (int c = 0; c < cols.Count; c++)
            {
                var head = new TextBlock
                {
                    Text = cols[c].Key.ToUpperInvariant(),
                    Foreground = LtDim,
                    FontSize = 9.5,
                    Margin = new Thickness(0, 0, 14, 6)
                };
                Grid.SetRow(head, 0);
                Grid.SetColumn(head, c);
                LightRows.Children.Add(head);
            }

            // Each variant takes two grid rows: its cells, then a 1-pixel rule under them. Variant
            // i sits in rows 1+2i and 2+2i. Three variants fill rows 1 to 6, so the grid has seven
            // row definitions.
            int row = 1;
            foreach (var v in vars)
            {
                LightRows.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                for (int c = 0; c < cols.Count; c++)
                {
                    // A null from a getter becomes empty, so the Length test for the tooltip below
                    // cannot fail.
                    string text = cols[c].Value(v) ?? "";
                    var cell = new TextBlock
                    {
                        Text = text,
                        Foreground = c == 0 ? LtGreen : LtInk,
                        FontSize = 11.5,
                        Margin = new Thickness(0, 3, 14, 3),
                        MaxWidth = 260,
                        TextTrimming = TextTrimming.CharacterEllipsis,
                        ToolTip = text.Length > 34 ? text : null
                    };
                    if (c == 0) cell.FontWeight = FontWeights.SemiBold;
                    Grid.SetRow(cell, row);
                    Grid.SetColumn(cell, c);
                    LightRows.Children.Add(cell);
                }

                LightRows.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                var rule = new Border { Height = 1, Background = LtLine, Margin = new Thickness(0, 0, 14, 0) };
                Grid.SetRow(rule, row + 1);
                Grid.SetColumn(rule, 0);
                // The rule spans every kept column, so it underlines the whole row.
                Grid.SetColumnSpan(rule, cols.Count);
                LightRows.Children.Add(rule);
                row += 2;
            }

            // The tab header carries the number of variants passed in, not the number of columns.
            LightTab.Header = "Article Codes (" + vars.Count + ")";
        }

        internal bool LightProjectFrame
        {
            get
            {
                try
                {
                    // Any exception while reading these conditions makes the property read false
                    // instead of throwing to the caller.
                    return !_soft && !_placementMode && _def != null && IsCardMode && _jobTier && RootIs("Lighting");
                }
                catch
                {
                    return false;
                }
            }
        }

        void LightProjectSize()
        {
            try
            {
                // Same gate as LightProjectFrame, except card mode is not required to fix the
                // size.
                if (_soft || _placementMode || _def == null || !RootIs("Lighting") || !_jobTier)
                    return;
                // The width and height also become the minimum. CanMinimize removes resizing and
                // maximizing, so the frame stays at 900 by 640.
                Width = 900;
                Height = 640;
                MinWidth = 900;
                MinHeight = 640;
                ResizeMode = ResizeMode.CanMinimize;
                if (IsCardMode && LeftColDef != null)
                    LeftColDef.Width = new GridLength(335);
            }
            catch (Exception ex)
            {
                // A failure is only noted, and the window keeps whatever size it had.
                Fault.Note("CardSheetWindow — the lighting card keeps its size", ex);
            }
        }

        /// <summary>
        /// Returns the trimmed value of a card property. It returns "" when the property map is
        /// missing, the key is absent, or the value is null, so callers can test .Length without a
        /// null check. " 12 W " comes back as "12 W".
        /// </summary>
        string LP(string key)
        {
            string value;
            if (_cProps == null || !_cProps.TryGetValue(key, out value) || value == null)
                return "";
            return value.Trim();
        }

        void LightProjectHead()
        {
            try
            {
                // The head host is cleared each call, so calling this again replaces the head
                // instead of adding to it.
                FrameHeadHost.Children.Clear();
                FrameHeadHost.Visibility = Visibility.Visible;
                // The top bar is shrunk, and the reference strip and identity block are hidden, so
                // the frame chips take their place.
                if (TopBar != null) TopBar.Height = 34;
                if (RefStrip != null) RefStrip.Visibility = Visibility.Collapsed;
                if (TopVerbs != null) DockPanel.SetDock(TopVerbs, Dock.Right);
                if (TopIdentity != null) TopIdentity.Visibility = Visibility.Collapsed;

                FrameHeadHost.Children.Add(CFrame.TierChip(CardTier.Project, ProjectWord()));
                string codeTxt = CodeChip != null ? (CodeChip.Text ?? "").Trim() : "";
                // The code chip appears only when the existing code chip holds real text, not the
                // dash used for no code.
                if (!string.IsNullOrEmpty(codeTxt) && codeTxt != "—")
                    FrameHeadHost.Children.Add(CFrame.CodeChip(codeTxt));
                FrameHeadHost.Children.Add(CFrame.NameTitle(_def.Name, null,
                    "This project's copy of the fitting: the library card renames it.", null));
                FrameHeadHost.Children.Add(CFrame.ShelfPathChip(CatText != null ? CatText.Text ?? "" : ""));
                // The summary line is built from brand, family and the number of light codes, at
                // width 230.
                FrameHeadHost.Children.Add(CFrame.What(LightCardLaw.LibraryWhat(LP("brand"), LP(KerbFamilyRow),
                    LightCodes().Count), 230));

                int diff = 0;                         // how many articles differ from the library
                // This starts true, so if the lookup throws the head still shows the library
                // state, with a difference count of 0.
                bool inLibrary = true;
                try
                {
                    inLibrary = Db.BlockIdExists(_def.Id);
                    if (inLibrary) diff = Db.DiffWithLibrary(_def.Id).Count;
                }
                catch (Exception ex) { Fault.Note("CardSheetWindow — the library was not compared", ex); }

                if (inLibrary)
                {
                    // The first argument marks the card as differing from the library. The action
                    // opens the update offer for this one block.
                    FrameworkElement fUpd = CFrame.LibraryState(diff > 0, () =>
                    {
                        try
                        {
                            int n = UpdateFromLibraryWindow.Offer(this, new[] { _def.Id },
                                id => _def.Name);
                            // Offer returns how many blocks were updated; 0 means the user left
                            // things as they were.
                            if (n == 0)
                            {
                                CardSay("Nothing was updated — you left it as it was.", false);
                                return;
                            }
                            _cardLoaded = false;      // the open one re-documents from the new record
                            // Re-applying card mode rebuilds the card from the reloaded record.
                            ApplyCardMode();
                            // A failing listener is swallowed, so it cannot turn a successful
                            // update into an error message.
                            if (_onChanged != null) { try { _onChanged(_def.Id); } catch { } }
                        }
                        catch (Exception ex)
                        {
                            Fault.Note("CardSheetWindow — Update From the Library did not run", ex);
                            CardSay("Could not update it: " + ex.Message, true);
                        }
                    });
                    if (fUpd != null) fUpd.Margin = new Thickness(8, 0, 8, 0);
                    FrameHeadHost.Children.Add(fUpd);
                }

                // The top verbs that stood visible move into the More menu.
                var shown = new List<WpfButton>();
                // The array order becomes the menu order. Null buttons are skipped. Only buttons
                // visible before this call enter the menu, but every button listed is collapsed.
                foreach (var btn in new[] { TakeLibBtn, AddLibBtn, DeleteBtn, LibBtn, EditBtn, LikeBtn, ChangeVarBtn })
                {
                    if (btn == null) continue;
                    if (btn.Visibility == Visibility.Visible) shown.Add(btn);
                    btn.Visibility = Visibility.Collapsed;
                }
                // The image search button is relabelled and forced visible in this head.
                if (ImgSearchBtn != null)
                {
                    ImgSearchBtn.Content = "Search ↗";
                    ImgSearchBtn.Visibility = Visibility.Visible;
                }
                // The More button is created once and reused by later rebuilds; only its menu is
                // replaced each time.
                if (_moreBtn == null)
                {
                    _moreBtn = new WpfButton { Content = "More ▾" };
                    // If the style resource cannot be found, the button keeps its default look.
                    try { _moreBtn.Style = (Style)FindResource("HnToolBtn"); } catch { }
                    TopVerbs.Children.Add(_moreBtn);
                }
                var menu = new ContextMenu();
                foreach (var btn in shown)
                {
                    var target = btn;
                    var item = new MenuItem { Header = btn.Content };
                    // The menu item raises the Click event on its own button, so that button's
                    // Click handlers run as if it were pressed.
                    item.Click += (s, e) => target.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                    menu.Items.Add(item);
                }
                _moreBtn.ContextMenu = menu;
                // With no verbs moved into it, the More button is hidden.
                _moreBtn.Visibility = menu.Items.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
                // Removing the handler before adding it keeps exactly one MoreClick attached,
                // however often the head is rebuilt.
                _moreBtn.Click -= MoreClick;
                _moreBtn.Click += MoreClick;
            }
            catch (Exception ex)
            {
                Fault.Note("CardSheetWindow — the lighting head was not put on the frame", ex);
            }
        }

        void MoreClick(object sender, RoutedEventArgs e)
        {
            // A left click opens the button's context menu under it. A context menu otherwise
            // opens only on a right click.
            if (_moreBtn == null || _moreBtn.ContextMenu == null) return;
            _moreBtn.ContextMenu.PlacementTarget = _moreBtn;
            _moreBtn.ContextMenu.IsOpen = true;
        }

        /// <summary>
        /// Uses the view word chosen by a tab, or else the default that LightCardLaw gives for the
        /// project door.
        /// </summary>
        internal string LightProjectView =>
            _lpView ?? LightCardLaw.OpensOn(LightCardLaw.Door.Project, false);

        internal void ShowLightProjectView(string word)
        {
            // The tabs call this. The body is rebuilt so the left column shows the chosen view.
            _lpView = word;
            BuildRefBody();
        }

        FrameworkElement LpBeam(LightVariant v)
        {
            // The scene comes from the category text and the card's light type; it decides how the
            // beam is drawn and whether it is linear.
            var scene = LightCardLaw.SceneOf(CatText == null ? "" : CatText.Text, LP("light_type"));
            // With a variant, its beam, CCT, lumen and IP are drawn, and a blank IP falls back to
            // the card's ip_rating. Without one, the card's own properties are used and no lumen
            // is shown.
            string beam = v != null ? v.Beam : LP("beam_angle");
            string cct = v != null ? v.Cct : LP("colour_temp");
            return LightBeamPic.Draw(this, scene, LightCardLaw.BeamToDraw(beam, scene), cct,
                v == null ? "" : v.Lumen,
                v != null && !string.IsNullOrWhiteSpace(v.Ip) ? v.Ip : LP("ip_rating"),
                scene == LightCardLaw.Scene.Linear, 320, 261);
        }

        void LpPointAt(LightVariant v)
        {
            try
            {
                // The picture is redrawn only in the Beam view and only once the left column has
                // built its host; the photo view is left alone.
                if (LightProjectView == "Beam" && _lpPic != null)
                    _lpPic.Content = LpBeam(v);
                if (_lpGloss != null && v != null)
                {
                    // Each number is taken through LightCardLaw.First and its unit added only when
                    // the result is non-empty. If First gives 12 and 900 for wattage and lumen and
                    // nothing for CCT, the line reads "A1 — 12 W, 900 lm."
                    string w = LightCardLaw.First(v.Wattage);
                    string lm = LightCardLaw.First(v.Lumen);
                    string k = LightCardLaw.First(v.Cct);
                    var parts = new[]
                    {
                        w.Length > 0 ? w + " W" : "",
                        lm.Length > 0 ? lm + " lm" : "",
                        k.Length > 0 ? k + " K" : ""
                    };
                    _lpGloss.Text = v.Code + " — " + string.Join(", ", parts.Where(x => x.Length > 0).ToArray()) + ".";
                }
            }
            catch (Exception ex)
            {
                Fault.Note("CardSheetWindow — the beam did not redraw", ex);
            }
        }

        void LightProjectLeft(List<LightVariant> codes)
        {
            var col = new StackPanel();
            // The tab strip lists the project door's views, marks the current one, and sends a
            // choice to ShowLightProjectView.
            Grid tabs = CFrame.Tabs(LightCardLaw.Views(LightCardLaw.Door.Project), LightProjectView, ShowLightProjectView);
            tabs.Margin = new Thickness(6, 6, 6, 4);
            col.Children.Add(tabs);

            if (LightProjectView == "Beam")
            {
                // The Beam view starts on the first code; with no codes it falls back to the
                // card's own properties.
                _lpPic = new ContentControl { Content = LpBeam(codes.FirstOrDefault()) };
            }
            else
            {
                _lpPic = new ContentControl();
                // The current photo is used only when its index lies inside the photo list;
                // otherwise the placeholder text stays.
                string path = _cPhoto >= 0 && _cPhoto < _cPhotos.Count ? _cPhotos[_cPhoto] : null;
                UIElement shot = new TextBlock
                {
                    Text = "no photo yet",
                    FontSize = 11,
                    Foreground = B("HnInk3"),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                try
                {
                    if (!string.IsNullOrEmpty(path) && File.Exists(path))
                    {
                        // The photo is decoded through the cache at size 520; a null result keeps
                        // the placeholder.
                        ImageSource src = ImageCache.Get(path, 520);
                        if (src != null)
                            shot = new Image { Source = src, Stretch = Stretch.Uniform, Margin = new Thickness(4) };
                    }
                }
                catch (Exception ex)
                {
                    Fault.Note("CardSheetWindow — the photo did not decode", ex);
                }
                // The picture area has a fixed height of 270 whether it holds a photo or the
                // placeholder.
                _lpPic.Content = new Border { Height = 270, Background = B("HnShot"), Child = shot };
            }
            col.Children.Add(new Border { Margin = new Thickness(6, 0, 6, 0), Child = _lpPic });

            // Each build replaces the caption, and LpPointAt writes to the newest one.
            _lpGloss = new TextBlock
            {
                Text = "Point at a row: its part lights in the picture, and this line says what it is, with this card's numbers.",
                FontSize = 11,
                Foreground = B("HnInk2"),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(8, 5, 8, 4)
            };
            col.Children.Add(_lpGloss);

            var strip = new DockPanel { Margin = new Thickness(8, 2, 8, 4), LastChildFill = true };
            var verbs = new StackPanel { Orientation = Orientation.Horizontal };
            DockPanel.SetDock(verbs, Dock.Right);
            // Three small verbs sit on the right of the strip: paste a photo, browse for one, or
            // run the web search.
            foreach (var verb in new[]
            {
                Tuple.Create<string, Action>("Paste", PastePhotoHere),
                Tuple.Create<string, Action>("Browse…", BrowsePhotoHere),
                Tuple.Create<string, Action>("🔎", () => Google_Click(null, null))
            })
            {
                WpfButton btn = Hn.BtnSmall(this, verb.Item1, verb.Item2);
                btn.Margin = new Thickness(4, 0, 0, 0);
                verbs.Children.Add(btn);
            }
            strip.Children.Add(verbs);

            // The thumbnail shows the same current photo at size 120. Any failure leaves the box
            // empty without a note.
            var thumb = new Border
            {
                Width = 46,
                Height = 34,
                Margin = new Thickness(0, 0, 8, 0),
                BorderBrush = B("HnEdge"),
                BorderThickness = new Thickness(1),
                Background = B("HnShot")
            };
            try
            {
                string path = _cPhoto >= 0 && _cPhoto < _cPhotos.Count ? _cPhotos[_cPhoto] : null;
                if (!string.IsNullOrEmpty(path) && File.Exists(path))
                {
                    ImageSource src = ImageCache.Get(path, 120);
                    if (src != null)
                        thumb.Child = new Image { Source = src, Stretch = Stretch.UniformToFill };
                }
            }
            catch { }
            DockPanel.SetDock(thumb, Dock.Left);
            strip.Children.Add(thumb);

            strip.Children.Add(new TextBlock
            {
                Text = _cPhotos.Count != 0
                    ? _cPhotos.Count + (_cPhotos.Count == 1 ? " photo" : " photos")
                    : "no photo yet · its beam is its picture",
                FontSize = 11,
                Foreground = B("HnInk3"),
                VerticalAlignment = VerticalAlignment.Center
            });
            col.Children.Add(strip);

            var shelf = new StackPanel { Margin = new Thickness(8, 4, 8, 6) };
            var chips = new WrapPanel();
            chips.Children.Add(new TextBlock
            {
                Text = "On Its Shelf",
                FontSize = 11,
                Foreground = B("HnInk2"),
                Margin = new Thickness(0, 0, 8, 4),
                VerticalAlignment = VerticalAlignment.Center
            });
            try
            {
                // Takes up to 8 distinct, non-blank names of blocks in this card's category, in
                // the order BlocksJobFirst gives.
                List<string> names = Db.BlocksJobFirst()
                    .Where(b => b != null && b.CategoryId == _def.CategoryId)
                    .Select(b => b.Name)
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .Distinct()
                    .Take(8)
                    .ToList();
                // If this card's name is not among them, it is put first, so up to 9 chips can
                // show.
                if (!names.Contains(_def.Name)) names.Insert(0, _def.Name);
                foreach (string name in names)
                {
                    // The chip for this card is drawn in the selected colours.
                    bool self = name == _def.Name;
                    chips.Children.Add(new Border
                    {
                        Padding = new Thickness(6, 1, 6, 1),
                        Margin = new Thickness(0, 0, 4, 4),
                        CornerRadius = new CornerRadius(2),
                        Background = self ? B("HnSel") : B("HnSunken"),
                        BorderBrush = self ? B("HnSelEdge") : B("HnEdge"),
                        BorderThickness = new Thickness(1),
                        Child = new TextBlock
                        {
                            Text = name,
                            FontSize = 10.5,
                            Foreground = self ? B("HnSelInk") : B("HnInk2"),
                            MaxWidth = 150,
                            TextTrimming = TextTrimming.CharacterEllipsis
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                Fault.Note("CardSheetWindow — the shelf was not read", ex);
            }
            shelf.Children.Add(chips);
            col.Children.Add(shelf);

            LeftHost.Children.Add(col);
        }

        /// <summary>
        /// Finds the schedule code for one variant. The code context is loaded on the first call
        /// only. The tried flag is set before loading, so a null or failing load is not retried.
        /// </summary>
        string LpScheduleCode(LightVariant v)
        {
            try
            {
                if (!_lpCodeTried)
                {
                    _lpCodeTried = true;
                    _lpCodeCtx = CalloutPlacer.LoadCodeCtx();
                }
                // A dash stands for no code: no context, no variant, an empty result, or an
                // exception.
                if (_lpCodeCtx == null || v == null) return "—";
                string code = CalloutPlacer.ResolveJobCodeExact(_lpCodeCtx, _def.Id, CountEngine.LightVariantKey(v));
                return string.IsNullOrEmpty(code) ? "—" : code;
            }
            catch (Exception ex)
            {
                Fault.Note("CardSheetWindow — a code's schedule code was not read", ex);
                return "—";
            }
        }

        void OpenCodeCard(LightVariant v)
        {
            if (v == null) return;
            // The window that listens for sheet requests opens the Code Card from the definition
            // and the variant key. With no listener, the user is told where to open it instead.
            if (SheetRequested != null)
            {
                try { SheetRequested(_def, CountEngine.LightVariantKey(v)); }
                catch (Exception ex) { Fault.Note("CardSheetWindow — the Code Card did not open", ex); }
            }
            else
            {
                CardSay("The Code Card opens from Project Items while this card is open on its own.", true);
            }
        }

        /// <summary>
        /// True when the scene is linear; the codes list then shows colour temperature instead of
        /// beam angle.
        /// </summary>
        bool LpRun =>
            LightCardLaw.SceneOf(CatText == null ? "" : CatText.Text, LP("light_type")) == LightCardLaw.Scene.Linear;

        UIElement ItsCodesGroup(List<LightVariant> codes)
        {
            bool run = LpRun;
            Grid grid = LightSheetWindow.Wide(CFrame.NewGrid());
            foreach (var code in codes)
            {
                var v = code;
                var cell = new DockPanel();
                WpfButton open = Hn.BtnSmall(this, "▸", () => OpenCodeCard(v));
                open.Height = 20;
                open.ToolTip = "Open its Code Card";
                DockPanel.SetDock(open, Dock.Right);
                cell.Children.Add(open);

                string cct = LightCardLaw.First(v.Cct);
                string beam = LightCardLaw.First(v.Beam);
                // A linear run shows CCT and other fittings show the beam angle, each followed by
                // the trimmed label. Where First gives 3000, a linear code reads "A1 · 3000 K ·
                // warm".
                string text = v.Code
                    + (run
                        ? (cct.Length > 0 ? " · " + cct + " K" : "")
                        : (beam.Length > 0 ? " · " + beam + "°" : ""))
                    + (string.IsNullOrWhiteSpace(v.Label) ? "" : " · " + v.Label.Trim());
                cell.Children.Add(Hn.Value(this, text));

                // The row is keyed by the variant id, and its label is the schedule code. Hovering
                // either cell points the picture and caption at this variant.
                CardRowCells cells = CFrame.Row(grid, "code:" + v.Id, LpScheduleCode(v), null, null, cell);
                cells.Key.MouseEnter += (s, e) => LpPointAt(v);
                cells.Val.MouseEnter += (s, e) => LpPointAt(v);
            }
            return CFrame.Group("Its Codes", codes.Count + " on this project · ▸ opens the Code Card", grid, false);
        }

        UIElement LpWhatItIs()
        {
            Grid table = Hn.Table(this);
            // Each box starts from LP's trimmed value and writes every edit back into _cProps,
            // marking the card as touched.
            Func<string, WpfTextBox> box = key => Hn.Box(this, LP(key), t =>
            {
                _cProps[key] = t;
                CardTouched();
            });
            // The library value for the key is passed to OverCell. It is null when the library has
            // no such property.
            Func<string, WpfTextBox, UIElement> over = (key, b) =>
            {
                string lib;
                _libProps.TryGetValue(key, out lib);
                return OverCell(b, lib, key);
            };

            Hn.RowCell(this, table, "Brand", over("brand", box("brand")));
            // The Family and Mounted rows appear only when the card already has a value for them.
            if (LP(KerbFamilyRow).Length > 0)
                Hn.RowCell(this, table, "Family", over(KerbFamilyRow, box(KerbFamilyRow)));
            Hn.RowCell(this, table, "Type", LightBeamPic.TypePick(this, LP("light_type"), t =>
            {
                _cProps["light_type"] = t;
                CardTouched();
            }));
            if (LP("mounting").Length > 0)
                Hn.RowCell(this, table, "Mounted", over("mounting", box("mounting")));

            // Keys already shown above are skipped in the loop, compared without regard to case.
            var shownAbove = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "brand", KerbFamilyRow, "light_type", "mounting", "page_url"
            };
            foreach (CategoryField f in LightRef.OrderFields(CardFields(), LightCodes().Count > 0))
            {
                if (f == null || shownAbove.Contains(f.Key)) continue;
                // These keys are also never shown in this table.
                if (f.Key == "dimensions" || f.Key == "laying_pattern" || f.Key == "finish"
                    || f.Key == "application" || f.Key == "mount_height") continue;
                if (!CardLaw.CardShowsField("light", f.Key) || CardFrame.Refused(f.Label)) continue;
                string key = f.Key;
                // Fields that carry a project id get a plain box, without the library comparison.
                Hn.RowCell(this, table, f.Label, string.IsNullOrEmpty(f.ProjectId) ? over(key, box(key)) : box(key));
            }

            // The Product Page row appears only when a URL is set, and edits to it are written
            // back like the other boxes.
            if (LP("page_url").Length > 0)
            {
                Hn.RowCell(this, table, "Product Page", Hn.LinkCell(this, LP("page_url"), t =>
                {
                    _cProps["page_url"] = t;
                    CardTouched();
                }, s => CardSay(s)));
            }

            // The group's folded state is read and stored under "lp-what", so it persists across
            // rebuilds.
            return Hn.Group(this, "What It Is", null, null, table, false, Folded("lp-what"), s => Fold("lp-what", s));
        }
    }
}
