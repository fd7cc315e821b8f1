/*
 * A WPF editor window for five lists: usages, build-up materials, Hardscape materials, drawing
 * categories and paint colours. For each list it keeps the entries as last loaded beside a working
 * copy that the cards edit, so comparing the two gives the unsaved changes. Those changes drive
 * the Save button, the foot line and the close guard. Build() redraws the subject strip, the list,
 * the card and the foot for whichever subject `_subject` names, and `_building` keeps control
 * events raised during a redraw from writing back. Each Save writes only changed entries and then
 * reloads that list as the new baseline. Usage moves chosen during edits are written with the
 * usages and their drawing command runs through `_after` once the window has closed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Autodesk.AutoCAD.ApplicationServices;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Kerbs;
using LandscapeSuite.Core.SiteUse;
using LandscapeSuite.Core.Types;
using LandscapeSuite.Data;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace LandscapeSuite.UI
{
    /// <summary>
    /// Edit Lists — the editor for the suite's lists: usages, build-up
    /// materials, Hardscape materials, drawing categories and paint colours.
    ///
    /// A build-up layer keeps a copy of its material's look (pattern, angle,
    /// scale, kind, words, letsWater live on the layer row), so changing the
    /// list never reaches a project's build-ups: the next layer picked takes
    /// the changed look. Usual Thickness is the starting depth of a fresh pick.
    /// </summary>
    public partial class EditListsWindow : Window
    {
        // ─────────────────────────────────────────────────────────────────
        // The DRAWING CATEGORIES list: what a drawing IS, and the colour its
        // tabs wear.
        // ─────────────────────────────────────────────────────────────────

        public const string SubjCats = "dwgcats";

        /// <summary>
        /// One category row: `Was` is the category as loaded and `Now` is the copy the card edits.
        /// `Was` is null for a category added in this session, which is how ChangedC and ChangesC
        /// tell an addition from an edit. `Id` is a fresh Guid made on each load and is the only
        /// key that `_catSel` and the row clicks use.
        /// </summary>
        sealed class CatRow { public string Id; public DwgCat Was, Now; }
        List<CatRow> _cats = new List<CatRow>();
        /// <summary>
        /// Names of saved categories the user removed. RemoveC drops the row itself, `Was` and all,
        /// so ChangesC could not report a removal without this list. LoadC clears it, so it only
        /// ever holds removals not yet saved.
        /// </summary>
        readonly List<string> _catsGone = new List<string>();
        /// <summary>
        /// True when Db.CurrentProjectId() gave a non-empty id. It picks the wording of saves and
        /// of Whose List, and whether the Office Standard buttons are shown at all.
        /// </summary>
        bool _catsJob;
        /// <summary>
        /// Whether the open project holds its own copy of the categories, as TabColours.JobHasOwn
        /// reported at the last load. Only when this is true does Whose List offer Back to the
        /// Office Standard.
        /// </summary>
        bool _catsOwn;
        /// <summary>
        /// Id of the selected CatRow. Because row ids are made anew on every LoadC, this id never
        /// survives a reload.
        /// </summary>
        string _catSel;

        /// <summary>
        /// Reloads the categories. It makes two separate copies of each one, so editing `Now` never
        /// changes `Was`, and it drops every pending removal. LoadC runs from the constructor,
        /// after SaveC and after BackToOfficeC.
        /// </summary>
        void LoadC()
        {
            // A failure to read the project id counts as no project being open, so the window
            // still opens on the Office Standard.
            try { _catsJob = Db.CurrentProjectId().Length > 0; }
            catch { _catsJob = false; }
            _catsOwn = TabColours.JobHasOwn();

            List<DwgCat> cats;
            // If TabColours.Load throws, the fault is noted and the defaults from
            // TabColours.Defaults() are shown, so the editor still opens. Those defaults then
            // become the baseline a later Save compares against.
            try { cats = TabColours.Load(); }
            catch (Exception ex)
            {
                Fault.Note("EditListsWindow — the drawing categories were not read", ex);
                cats = TabColours.Defaults();
            }
            _cats = cats.Select(c => new CatRow { Id = Guid.NewGuid().ToString("N"), Was = c.Copy(), Now = c.Copy() }).ToList();
            _catsGone.Clear();
            // The old `_catSel` can never match the fresh row ids, so after any reload the first
            // row is selected, or none when the list is empty.
            if (_catSel == null || !_cats.Any(r => r.Id == _catSel)) _catSel = _cats.Count > 0 ? _cats[0].Id : null;
        }

        /// <summary>
        /// The selected row, or null when nothing is selected. BuildCardC and the Pick buttons read
        /// through this.
        /// </summary>
        CatRow SelC { get { return _cats.FirstOrDefault(r => r.Id == _catSel); } }

        /// <summary>What one changed about one category, named.</summary>
        static List<string> DiffC(DwgCat a, DwgCat b)
        {
            var d = new List<string>();
            if (!string.Equals((a.Name ?? "").Trim(), (b.Name ?? "").Trim(), StringComparison.Ordinal))
                d.Add("renamed it " + b.Name);
            if (!string.Equals((a.Code ?? "").Trim(), (b.Code ?? "").Trim(), StringComparison.Ordinal))
                d.Add(string.IsNullOrWhiteSpace(b.Code) ? "took its code off" : "gave it the code " + b.Code.Trim());
            if (!string.Equals(TabColours.NormHex(a.Colour) ?? "", TabColours.NormHex(b.Colour) ?? "", StringComparison.OrdinalIgnoreCase))
                d.Add("changed its colour");
            if (!string.Equals((a.Words ?? "").Trim(), (b.Words ?? "").Trim(), StringComparison.Ordinal))
                d.Add("changed its words");
            return d;
        }

        bool ChangedC(CatRow r)
        {
            // A row added in this session counts as changed even before anything is typed into it,
            // so the list paints it amber at once.
            return r.Was == null || DiffC(r.Was, r.Now).Count > 0;
        }

        /// <summary>
        /// Builds one sentence per change, in list order: "You added X." for new rows, "Was-name:
        /// you renamed it Y and changed its colour." for edits, and "You removed X." from
        /// `_catsGone`. An empty result means nothing to save. FootC, SaveC, MakeOfficeC,
        /// ChangedLists and SaveAll all test this count.
        /// </summary>
        internal List<string> ChangesC()
        {
            var all = new List<string>();
            foreach (var r in _cats)
            {
                if (r.Was == null)
                {
                    // An addition is reported by its current name, or as "a new category" while
                    // the name is blank.
                    all.Add("You added " + (string.IsNullOrWhiteSpace(r.Now.Name) ? "a new category" : r.Now.Name) + ".");
                    continue;
                }
                var d = DiffC(r.Was, r.Now);
                // An edit is named by its saved name, so a rename reads as "Old: you renamed it
                // New."
                if (d.Count > 0) all.Add(r.Was.Name + ": you " + string.Join(" and ", d.ToArray()) + ".");
            }
            foreach (var one in _catsGone) all.Add("You removed " + one + ".");
            return all;
        }

        /// <summary>
        /// The phrase naming where this list comes from. It is used on the foot line and in the
        /// Whose List group.
        /// </summary>
        string WhoseC()
        {
            if (!_catsJob) return "The Office Standard (no project is open)";
            return _catsOwn ? "This project's own list" : "This project's list, as the Office Standard has it";
        }

        /// <summary>A swatch the list and the card show: the RGB itself.</summary>
        static FrameworkElement SwatchC(string hex, double w, double h)
        {
            byte r, g, b; TabColours.TryHex(hex, out r, out g, out b);
            return new Border
            {
                Width = w, Height = h, CornerRadius = new CornerRadius(2), VerticalAlignment = VerticalAlignment.Center,
                Background = new SolidColorBrush(Color.FromRgb(r, g, b)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(60, 0, 0, 0)), BorderThickness = new Thickness(1)
            };
        }

        /// <summary>
        /// Redraws the category list for the current search. A name matches on any substring,
        /// ignoring case, but a code must match whole. Typing "40" finds the category with code 40,
        /// while "4" finds only names containing "4". The header count shows the matches, not the
        /// whole list.
        /// </summary>
        void FillListC()
        {
            ListHost.Children.Clear();
            string q = (Search.Text ?? "").Trim();
            SearchHint.Visibility = q.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            var shown = _cats.Where(r => q.Length == 0
                || (r.Now.Name ?? "").IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0
                || string.Equals((r.Now.Code ?? "").Trim(), q, StringComparison.OrdinalIgnoreCase)).ToList();
            ListHost.Children.Add(new Border
            {
                Background = Hn.Br(this, "HnKeyCell"), Padding = new Thickness(8, 3, 8, 3),
                Child = new TextBlock { Text = "Drawing Categories  ·  " + shown.Count, FontSize = 10.5, FontWeight = FontWeights.SemiBold, Foreground = Hn.Br(this, "HnInk3") }
            });
            foreach (var r in shown) ListHost.Children.Add(ListRowC(r));
            // Two different hints: an empty list says no tab is coloured, while a search with no
            // match names the query.
            if (_cats.Count == 0) ListHost.Children.Add(Hn.Hint(this, "The list is empty: no drawing tab is coloured. ＋ Add a Category starts it."));
            else if (shown.Count == 0) ListHost.Children.Add(Hn.Hint(this, "No category is called " + q + "."));
        }

        /// <summary>
        /// One clickable row: the code docked right, a small swatch docked left, and the name
        /// filling the middle. Amber for a changed row wins over the selection ink, so an unsaved
        /// edit stays visible on the selected row too.
        /// </summary>
        UIElement ListRowC(CatRow r)
        {
            bool sel = r.Id == _catSel;
            bool changed = ChangedC(r);
            var row = new DockPanel { Margin = new Thickness(6, 3, 6, 3) };
            var code = new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(r.Now.Code) ? "—" : r.Now.Code.Trim(),
                FontFamily = new FontFamily("Consolas"), FontSize = 10.5, Foreground = Hn.Br(this, "HnInk3"),
                VerticalAlignment = VerticalAlignment.Center
            };
            DockPanel.SetDock(code, Dock.Right);
            row.Children.Add(code);
            var swatch = SwatchC(r.Now.Colour, 14, 10);
            swatch.Margin = new Thickness(0, 0, 8, 0);
            DockPanel.SetDock(swatch, Dock.Left);
            row.Children.Add(swatch);
            row.Children.Add(new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(r.Now.Name) ? "(no name yet)" : r.Now.Name,
                FontSize = 11.5, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis,
                Foreground = changed ? Hn.Br(this, "HnAmber") : sel ? Hn.Br(this, "HnSelInk") : Hn.Br(this, "HnInk")
            });
            var b = new Border { Child = row };
            b.Background = sel ? Hn.Br(this, "HnSel") : System.Windows.Media.Brushes.Transparent;
            b.Cursor = System.Windows.Input.Cursors.Hand;
            b.BorderBrush = Hn.Br(this, "HnRowLine"); b.BorderThickness = new Thickness(0, 0, 0, 1);
            // A click selects the row and rebuilds the whole window, so the card, the list
            // highlight and the foot all follow the new selection.
            b.MouseLeftButtonUp += (s, e) => { _catSel = r.Id; Build(); };
            return b;
        }

        /// <summary>
        /// Fills the card for the selected category. Every text box callback returns while
        /// `_building` is set, so change events raised while Build fills the card do not write back
        /// into the category. Edits refresh the list and the foot but not the card, because
        /// rebuilding CardHost would replace the very box being typed in.
        /// </summary>
        void BuildCardC()
        {
            CardHost.Children.Clear();
            var r = SelC;
            if (r == null)
            {
                // With nothing selected (an empty list, or every row removed) the card shows only
                // a pointer and the What It Is text.
                CardHost.Children.Add(Hn.Group(this, "Drawing Categories", null, null, Hn.Hint(this, "Pick a category on the left, or add one.")));
                CardHost.Children.Add(WhatItIsC());
                return;
            }
            var c = r.Now;
            var fields = Hn.Table(this, 120);
            // Renaming refreshes the list, since the row shows the name, and the foot, since the
            // change sentences and the Save state depend on it.
            var name = Hn.Box(this, c.Name ?? "", s => { if (_building) return; c.Name = s; FillListC(); FootC(); });
            name.ToolTip = "Its name, as Drawings, Sheets and the tab's words say it";
            Hn.RowCell(this, fields, "Name", name);

            // Code edits store the raw text. Trimming and TabColours.NormCode are applied only in
            // SaveC, and DiffC trims before comparing, so padding alone never counts as a change.
            var code = Hn.Box(this, c.Code ?? "", s => { if (_building) return; c.Code = s; FillListC(); FootC(); });
            code.Width = 44;
            var codeRow = new StackPanel { Orientation = Orientation.Horizontal };
            codeRow.Children.Add(code);
            codeRow.Children.Add(new TextBlock
            {
                Text = "the office code a file name carries after LS (LS4.00 is 40) · empty = read by its words only",
                Margin = new Thickness(6, 0, 0, 0), Foreground = Hn.Br(this, "HnInk3"), VerticalAlignment = VerticalAlignment.Center, FontSize = 11
            });
            Hn.RowCell(this, fields, "Code", codeRow);

            var colourRow = new StackPanel { Orientation = Orientation.Horizontal };
            colourRow.Children.Add(SwatchC(c.Colour, 34, 16));
            colourRow.Children.Add(new TextBlock
            {
                Text = (TabColours.NormHex(c.Colour) ?? "").ToUpperInvariant(), FontFamily = new FontFamily("Consolas"), FontSize = 11.5,
                Margin = new Thickness(6, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center, Foreground = Hn.Br(this, "HnInk")
            });
            var pick = Hn.BtnSmall(this, "Pick a Colour…", () => PickColourC(r));
            pick.ToolTip = "Any colour but a strong red, amber or green: those mean a warning in the suite.";
            colourRow.Children.Add(pick);
            Hn.RowCell(this, fields, "Colour", colourRow);
            Hn.RowCell(this, fields, "On the Tab", TabPreview(c));

            // Words are not shown on the list rows, so a change here refreshes only the foot.
            var words = Hn.Box(this, c.Words ?? "", s => { if (_building) return; c.Words = s; FootC(); });
            words.ToolTip = "The words a drawing's file name may say it with, by commas (SOFTSCAPE, PLANTING). The earliest in the name wins.";
            Hn.RowCell(this, fields, "Words in a Name", words);

            var remove = Hn.BtnSmall(this, "✕ Remove…", () => RemoveC(r)); remove.Margin = new Thickness(8, 0, 0, 0);
            // The group title falls back to "A New Category" while the name is blank. The amber
            // flag comes from ChangedC, so the header turns amber after the next Build. Typing
            // alone does not rebuild the card.
            CardHost.Children.Add(Hn.Group(this, string.IsNullOrWhiteSpace(c.Name) ? "A New Category" : c.Name,
                string.IsNullOrWhiteSpace(c.Code) ? "no code" : "code " + c.Code.Trim(), ChangedC(r) ? "amber" : null, fields, false, false, null, remove));
            CardHost.Children.Add(WhoseGroupC());
            CardHost.Children.Add(WhatItIsC());
        }

        /// <summary>How one category's colour lands on a tab: picked (full and bold) beside the others (muted), both from the RGB the picker holds.</summary>
        UIElement TabPreview(DwgCat c)
        {
            var wrap = new StackPanel { Orientation = Orientation.Horizontal };
            var host = new Border { Background = new SolidColorBrush(Color.FromRgb(34, 41, 51)), Padding = new Thickness(4, 2, 4, 2) };
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            var cat = new TabCat { Cat = c, From = TabSource.Name };
            foreach (bool s in new[] { true, false })
            {
                var look = TabColours.DrawingTab(cat, s, false, TabState.ThisProject, null, 0, true, false, "#222933");
                byte r, g, b;
                if (!TabColours.TryHex(look.Fill, out r, out g, out b)) continue;
                byte ir = 245, ig = 245, ib = 245;
                if (look.Ink != null) TabColours.TryHex(look.Ink, out ir, out ig, out ib);
                row.Children.Add(new Border
                {
                    Background = new SolidColorBrush(Color.FromRgb(r, g, b)), Padding = new Thickness(10, 2, 10, 2), Margin = new Thickness(0, 0, 3, 0),
                    Child = new TextBlock
                    {
                        Text = s ? "picked" : "the others", FontSize = 11, FontWeight = look.Bold ? FontWeights.Bold : FontWeights.Normal,
                        Foreground = new SolidColorBrush(Color.FromRgb(ir, ig, ib))
                    }
                });
            }
            host.Child = row;
            wrap.Children.Add(host);
            return wrap;
        }

        UIElement WhoseGroupC()
        {
            var fields = new StackPanel();
            fields.Children.Add(Hn.Hint(this, WhoseC() + ". " + (_catsJob
                ? "A change here stays in this project; every other project keeps its own colours."
                : "Every project that has not changed its own copy reads this list.")));
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
            if (_catsJob)
            {
                var make = Hn.BtnSmall(this, "Make It the Office Standard…", MakeOfficeC);
                make.ToolTip = "Every project without its own copy reads this list from then on (the saved list; Save the List first).";
                row.Children.Add(make);
                if (_catsOwn)
                {
                    var back = Hn.BtnSmall(this, "Back to the Office Standard…", BackToOfficeC);
                    back.Margin = new Thickness(6, 0, 0, 0);
                    back.ToolTip = "This project forgets its own copy and reads the Office Standard again.";
                    row.Children.Add(back);
                }
                fields.Children.Add(row);
            }
            return Hn.Group(this, "Whose List", null, null, fields);
        }

        UIElement WhatItIsC()
        {
            return Hn.Group(this, "What It Is", null, null, Hn.Hint(this,
                "A drawing's category, read from its file name by the project's Name Convention (the number after LS, or its words) unless its Drawings card says otherwise. Its colour fills the drawing's tab in AutoCAD (the picked tab in full and bold, the others muted), and marks the drawing in Drawings and its band in Sheets. A drawing that matches none keeps AutoCAD's own colour. Nothing is written into a drawing; Settings ▸ While You Draw turns the colours off on this PC."));
        }

        /// <summary>
        /// Opens the Windows Forms colour dialog, seeded with the current colour when it parses.
        /// Cancel returns before any change. A colour that TabColours.IsSeverity flags is refused
        /// on the foot line and `Now` keeps its old colour. Only an accepted colour is stored, and
        /// then the window is rebuilt. Any exception is noted and shown rather than thrown.
        /// </summary>
        void PickColourC(CatRow r)
        {
            try
            {
                using (var dlg = new System.Windows.Forms.ColorDialog { FullOpen = true, AnyColor = true })
                {
                    byte cr, cg, cb;
                    if (TabColours.TryHex(r.Now.Colour, out cr, out cg, out cb))
                        dlg.Color = System.Drawing.Color.FromArgb(cr, cg, cb);
                    if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
                    // The dialog gives System.Drawing bytes, and TabColours.Hex turns them into
                    // the same hex form the list stores and DiffC normalises.
                    string hex = TabColours.Hex(dlg.Color.R, dlg.Color.G, dlg.Color.B);
                    if (TabColours.IsSeverity(hex))
                    {
                        Say(hex + " reads as a warning (a strong red, amber or green): one colour, one meaning. Pick a quieter one.", true);
                        return;
                    }
                    r.Now.Colour = hex;
                }
                Build();
            }
            catch (Exception ex)
            {
                Fault.Note("EditListsWindow — Pick a Colour (drawing categories)", ex);
                Say("Pick a Colour did not open: " + ex.Message, true);
            }
        }

        /// <summary>
        /// Adds a blank category in the neutral grey #9AA3AD and selects it. The search is cleared
        /// so that the new, nameless row is not hidden by a query. Say runs after Build, so its
        /// prompt replaces the foot line that FootC just wrote.
        /// </summary>
        void AddNewC()
        {
            var r = new CatRow { Id = Guid.NewGuid().ToString("N"), Was = null, Now = new DwgCat { Name = "", Code = "", Colour = "#9AA3AD", Words = "" } };
            _cats.Add(r); _catSel = r.Id;
            Search.Text = "";
            Build();
            Say("Name it, give it a colour, then Save the List.", true);
        }

        /// <summary>
        /// A category added in this session simply leaves, with no question asked and nothing added
        /// to `_catsGone`, since it was never saved. A saved one is removed only after the user
        /// confirms. Its saved name is recorded for ChangesC, and the selection falls to the first
        /// row.
        /// </summary>
        void RemoveC(CatRow r)
        {
            if (r.Was == null)
            {
                _cats.Remove(r);
                _catSel = _cats.Count > 0 ? _cats[0].Id : null;
                Build();
                return;
            }
            string ask = "Take " + r.Was.Name + " off the list? Its drawings keep their names and their Drawings card's words; their tabs lose the colour until a category matches them again. Nothing is kept until you Save the List.";
            // If the user answers Keep It, the method returns here and the list is left as it was.
            if (!BuildUpAsk.Ask.Invoke(this, "Remove " + r.Was.Name + "?", ask, "Remove " + r.Was.Name, "Keep It")) return;
            _catsGone.Add(r.Was.Name);
            _cats.Remove(r);
            _catSel = _cats.Count > 0 ? _cats[0].Id : null;
            Build();
        }

        /// <summary>
        /// Copies the current list to the Office Standard straight away, outside Save the List. It
        /// refuses while ChangesC reports anything, because SaveOffice is handed the `Now` values,
        /// and those equal the saved list only when nothing is pending. Saved is set so that a
        /// caller reading it after ShowDialog knows something was written. Nothing is reloaded,
        /// since the project's list itself has not changed.
        /// </summary>
        void MakeOfficeC()
        {
            if (ChangesC().Count > 0) { Say("Save the List first: the Office Standard takes the saved list.", true); return; }
            if (!BuildUpAsk.Ask(this, "Make It the Office Standard?",
                "Every project that has not changed its own copy reads these " + _cats.Count + " categories and their colours from then on. Projects with their own copy keep theirs.",
                "Make It the Office Standard", "Not Now")) return;
            try { TabColours.SaveOffice(_cats.Select(x => x.Now).ToList()); }
            catch (Exception ex) { Fault.Note("EditListsWindow — the Office Standard was not written", ex); Say("Not saved: " + ex.Message, true); return; }
            Saved = true;
            Say("The Office Standard is this list now.", false);
        }

        /// <summary>
        /// Drops the project's own copy once the user confirms, then reloads. LoadC re-reads
        /// TabColours.JobHasOwn, so the Back button disappears and the list shows the Office
        /// Standard's categories. Any pending edits are discarded by that reload. A failure in
        /// TabPainter.FactsChanged is swallowed, because the list change has already been written.
        /// </summary>
        void BackToOfficeC()
        {
            if (!BuildUpAsk.Ask(this, "Back to the Office Standard?",
                "This project forgets its own categories and colours and reads the Office Standard again. Its drawings keep their names and their Drawings card's words.",
                "Back to the Office Standard", "Keep Ours")) return;
            try { TabColours.BackToOffice(); }
            catch (Exception ex) { Fault.Note("EditListsWindow — the project's copy was not dropped", ex); Say("Not done: " + ex.Message, true); return; }
            Saved = true;
            LoadC();
            Build();
            try { TabPainter.FactsChanged(); } catch { }
            Say("This project reads the Office Standard again.", false);
        }

        /// <summary>
        /// Refreshes the Save button and the foot line for the categories. TabColours.Problem is
        /// asked only when there is a change, so an untouched list never shows a problem. The
        /// tooltip shows the problem first, then "Nothing changed yet" or where the save will
        /// write. SetShowOnDisabled keeps that tooltip readable while Save is off.
        /// </summary>
        void FootC()
        {
            var changes = ChangesC();
            string prob = changes.Count > 0 ? TabColours.Problem(_cats.Select(x => x.Now).ToList()) : null;
            // A change here recolours the tab of every drawing of the category,
            // so Save stays off while a change is not complete.
            SaveBtn.IsEnabled = changes.Count > 0 && prob == null;
            SaveBtn.ToolTip = prob ?? (changes.Count == 0 ? "Nothing changed yet"
                : "Writes the list into " + (_catsJob ? "this project's file." : "the Office Standard."));
            ToolTipService.SetShowOnDisabled(SaveBtn, true);
            if (changes.Count > 0)
            {
                Say("Not saved yet. " + string.Join(" ", changes) + (prob != null ? " " + prob : "")
                    + " Nothing is written into a drawing; the tabs, Drawings and Sheets follow.", true);
            }
            else
            {
                Say(_cats.Count + (_cats.Count == 1 ? " category" : " categories") + " · " + WhoseC() + ". Nothing to save.", false);
            }
        }

        /// <summary>
        /// Saves the categories. The change sentences are captured first for the final message,
        /// because LoadC will reset the baseline. Each entry's name, code, colour and words are
        /// normalised in place, and Problem is checked on those normalised values. On a problem or
        /// a failed write, the edits stay in the list unsaved. On success the list is reloaded as
        /// the new baseline and the painter is told.
        /// </summary>
        void SaveC()
        {
            var changes = ChangesC();
            if (changes.Count == 0) return;
            var list = _cats.Select(x => x.Now).ToList();
            foreach (var c in list)
            {
                c.Name = (c.Name ?? "").Trim();
                c.Code = TabColours.NormCode(c.Code);
                // When NormHex gives null, the raw colour text is kept, so TabColours.Problem sees
                // and judges exactly what would be written.
                c.Colour = TabColours.NormHex(c.Colour) ?? c.Colour;
                c.Words = (c.Words ?? "").Trim();
            }
            string prob = TabColours.Problem(list);
            if (prob != null) { Say(prob, true); return; }
            try { TabColours.Save(list); }
            catch (Exception ex) { Fault.Note("EditListsWindow — the drawing categories were not saved", ex); Say("Not saved: " + ex.Message + " Nothing changed.", true); return; }
            Saved = true;
            LoadC();
            Build();
            try { TabPainter.FactsChanged(); } catch { }
            Say("Saved into " + (_catsJob ? "this project's file" : "the Office Standard") + ". " + string.Join(" ", changes) + " The tabs follow.", false);
        }

        // ─────────────────────────────────────────────────────────────────
        // THE HARDSCAPE MATERIALS LIST: the words a Hardscape item's Material
        // is picked from on its own card (never typed there, so the choice
        // survives), each with what it is drawn as. A rename here carries the
        // library's items along; a project's items keep their own words.
        // ─────────────────────────────────────────────────────────────────

        public const string SubjectMaterials = "materials";
        /// <summary>
        /// The first combo entry, standing for an empty DrawnAs. The selection handler maps it back
        /// to "" so that this label is never stored.
        /// </summary>
        const string NotDrawn = "Not drawn yet";

        /// <summary>
        /// `_wasM` is the Hardscape list as loaded and `_nowM` is its edited copy. Entries are
        /// matched by their own Id, so renames are tracked across the two lists.
        /// </summary>
        List<HardscapeMaterial> _wasM = new List<HardscapeMaterial>();
        List<HardscapeMaterial> _nowM = new List<HardscapeMaterial>();
        /// <summary>
        /// Ids of entries added since the last load. They have no `_wasM` partner, so this set is
        /// what marks them as new for ChangedM, ChangesM and UsesM.
        /// </summary>
        readonly HashSet<string> _addedM = new HashSet<string>(StringComparer.Ordinal);
        string _selM;

        /// <summary>
        /// Reloads the Hardscape list. A read failure gives an empty list, so the editor still
        /// opens. The use counts are cleared too, because they are keyed by saved names, and a save
        /// may have just renamed some.
        /// </summary>
        void LoadM()
        {
            try { _wasM = Db.GetHardscapeMaterials(); }
            catch (Exception ex) { Fault.Note("EditListsWindow — the Hardscape Materials list was not read", ex); _wasM = new List<HardscapeMaterial>(); }
            _nowM = _wasM.Select(m => m.Copy()).ToList();
            _addedM.Clear();
            _usesM.Clear();
            if (_selM == null || !_nowM.Any(m => m.Id == _selM)) _selM = _nowM.Count > 0 ? _nowM[0].Id : null;
        }

        HardscapeMaterial SelM { get { return _nowM.FirstOrDefault(m => m.Id == _selM); } }

        /// <summary>
        /// Cache of library item counts by saved material name, ignoring case, so that each name is
        /// looked up only once between loads.
        /// </summary>
        readonly Dictionary<string, int> _usesM = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Counts library items by the saved name, looked up in `_wasM`, not by the edited one. A
        /// material renamed but not yet saved therefore still reports the items that carry its old
        /// word. New entries count 0 without any lookup. A failed count is noted and cached as 0
        /// until the next LoadM.
        /// </summary>
        int UsesM(HardscapeMaterial m)
        {
            if (m == null || _addedM.Contains(m.Id)) return 0;
            string was = (_wasM.FirstOrDefault(x => x.Id == m.Id) ?? m).Name ?? "";
            int n;
            if (_usesM.TryGetValue(was, out n)) return n;
            try { n = Db.HardscapeMaterialUses(was); }
            catch (Exception ex) { Fault.Note("EditListsWindow — the items of a material were not counted", ex); n = 0; }
            _usesM[was] = n;
            return n;
        }

        /// <summary>
        /// True for an entry added in this session, or for one that DiffM finds any difference in.
        /// </summary>
        bool ChangedM(HardscapeMaterial m)
        {
            if (_addedM.Contains(m.Id)) return true;
            var was = _wasM.FirstOrDefault(x => x.Id == m.Id);
            return was == null || DiffM(was, m).Count > 0;
        }

        /// <summary>
        /// Redraws the Hardscape list, filtered by a case-insensitive substring of the name. There
        /// is no hint for a search that matches nothing, only for an empty list.
        /// </summary>
        void FillListM()
        {
            ListHost.Children.Clear();
            string q = (Search.Text ?? "").Trim();
            SearchHint.Visibility = q.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            var shown = _nowM.Where(m => q.Length == 0 || (m.Name ?? "").IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            ListHost.Children.Add(new Border
            {
                Background = Hn.Br(this, "HnKeyCell"), Padding = new Thickness(8, 3, 8, 3),
                Child = new TextBlock { Text = "Materials  ·  " + shown.Count, FontSize = 10.5, FontWeight = FontWeights.SemiBold, Foreground = Hn.Br(this, "HnInk3") }
            });
            foreach (var m in shown) ListHost.Children.Add(ListRowM(m));
            if (_nowM.Count == 0) ListHost.Children.Add(Hn.Hint(this, "The list is empty. ＋ Add a Material starts it; a Hardscape card picks its Material from here."));
        }

        /// <summary>
        /// One Hardscape row, with what it is drawn as on the right: "not drawn" when DrawnAs is
        /// empty, "drawn" when DrawnAs equals the trimmed name ignoring case, otherwise "as X". For
        /// example, a Granite entry drawn as "granite" shows "drawn", and one drawn as "Stone"
        /// shows "as Stone".
        /// </summary>
        UIElement ListRowM(HardscapeMaterial m)
        {
            bool sel = m.Id == _selM;
            bool changed = ChangedM(m);
            var row = new DockPanel { Margin = new Thickness(6, 3, 6, 3) };
            var drawn = new TextBlock
            {
                Text = string.IsNullOrEmpty(m.DrawnAs) ? "not drawn" : string.Equals(m.DrawnAs, (m.Name ?? "").Trim(), StringComparison.OrdinalIgnoreCase) ? "drawn" : "as " + m.DrawnAs,
                FontSize = 10.5, Foreground = Hn.Br(this, "HnInk3"), VerticalAlignment = VerticalAlignment.Center
            };
            DockPanel.SetDock(drawn, Dock.Right);
            row.Children.Add(drawn);
            row.Children.Add(new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(m.Name) ? "(no name yet)" : m.Name, FontSize = 11.5,
                VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis,
                Foreground = changed ? Hn.Br(this, "HnAmber") : sel ? Hn.Br(this, "HnSelInk") : Hn.Br(this, "HnInk")
            });
            var b = new Border { Child = row };
            b.Background = sel ? Hn.Br(this, "HnSel") : System.Windows.Media.Brushes.Transparent;
            b.Cursor = System.Windows.Input.Cursors.Hand;
            b.BorderBrush = Hn.Br(this, "HnRowLine"); b.BorderThickness = new Thickness(0, 0, 0, 1);
            b.MouseLeftButtonUp += (s, e) => { _selM = m.Id; Build(); };
            return b;
        }

        /// <summary>
        /// Fills the Hardscape card: name, a Drawn As combo, the Used By count and Remove. The name
        /// box refreshes only the list and the foot.
        /// </summary>
        void BuildCardM()
        {
            CardHost.Children.Clear();
            var m = SelM;
            if (m == null)
            {
                CardHost.Children.Add(Hn.Group(this, "Hardscape Materials", null, null,
                    Hn.Hint(this, "Pick an entry on the left, or add one. A Hardscape item's card picks its Material from this list.")));
                CardHost.Children.Add(WhatItIsM());
                return;
            }
            var fields = Hn.Table(this, 120);

            var name = Hn.Box(this, m.Name ?? "", s => { if (_building) return; m.Name = s; FillListM(); FootM(); });
            name.ToolTip = "Its name, as the card, the schedule and the tables print it";
            Hn.RowCell(this, fields, "Name", name);

            // THE DRAWN MATERIAL: picked from a short list, never typed.
            var drawn = new ComboBox { FontSize = 11.5, Height = 20, Width = 160, HorizontalAlignment = HorizontalAlignment.Left };
            drawn.Items.Add(NotDrawn);
            // Only the entries of HardscapeMaterials.Drawn are offered after the Not drawn yet
            // sentinel, so a DrawnAs can only be chosen from that fixed list.
            foreach (string w in HardscapeMaterials.Drawn) drawn.Items.Add(w);
            // The stored value goes through HardscapeMaterials.NormDrawn before it is matched
            // against the items.
            drawn.SelectedItem = string.IsNullOrEmpty(m.DrawnAs) ? NotDrawn : HardscapeMaterials.NormDrawn(m.DrawnAs);
            // If the normalised value is not among the items, WPF leaves SelectedItem null and the
            // combo falls back to Not drawn yet. `m.DrawnAs` keeps its stored value until the user
            // picks something, so showing the card alone never counts as a change.
            if (drawn.SelectedItem == null) drawn.SelectedIndex = 0;
            // The selection handler is attached only after the starting selection is set, and it
            // still returns while `_building` is set. A real pick writes the word, or "" for the
            // sentinel.
            drawn.SelectionChanged += (s, e) => { if (_building) return; string w = drawn.SelectedItem as string; m.DrawnAs = w == null || w == NotDrawn ? "" : w; FillListM(); FootM(); };
            var drawnRow = new StackPanel { Orientation = Orientation.Horizontal };
            drawnRow.Children.Add(drawn);
            drawnRow.Children.Add(new TextBlock
            {
                Text = "what Presentation draws its finish on", Margin = new Thickness(6, 0, 0, 0),
                Foreground = Hn.Br(this, "HnInk3"), VerticalAlignment = VerticalAlignment.Center
            });
            Hn.RowCell(this, fields, "Drawn As", drawnRow);

            // For a saved entry this may ask Db once per saved name; after that the `_usesM` cache
            // answers.
            int uses = UsesM(m);
            Hn.Row(this, fields, "Used By",
                _addedM.Contains(m.Id) ? "new — no item yet"
                : uses == 0 ? "no library item"
                : uses + (uses == 1 ? " library item" : " library items"));

            var remove = Hn.BtnSmall(this, "✕ Remove…", () => RemoveItM(m));
            remove.Margin = new Thickness(8, 0, 0, 0);
            CardHost.Children.Add(Hn.Group(this, string.IsNullOrWhiteSpace(m.Name) ? "A New Material" : m.Name,
                string.IsNullOrEmpty(m.DrawnAs) ? "not drawn yet" : "drawn as " + m.DrawnAs, ChangedM(m) ? "amber" : null, fields, false, false, null, remove));
            CardHost.Children.Add(WhatItIsM());
        }

        UIElement WhatItIsM()
        {
            return Hn.Group(this, "What It Is", null, null, Hn.Hint(this,
                "The words a Hardscape item's Material is picked from on its card — never typed there. Drawn As is the drawn material Presentation draws its finish on. A rename here carries the library's items of it along; a project's items keep their own words. The eight drawn materials come first; the materials typed before this list came in as entries of their own, none lost."));
        }

        /// <summary>
        /// Adds a blank Hardscape entry with a fresh id, marks it as added and selects it. The
        /// search is cleared so the nameless row can be seen.
        /// </summary>
        void AddNewM()
        {
            var m = new HardscapeMaterial { Id = Guid.NewGuid().ToString("N"), Name = "", DrawnAs = "" };
            _nowM.Add(m);
            _addedM.Add(m.Id);
            _selM = m.Id;
            Search.Text = "";
            Build();
            Say("Name it, then Save the List.", true);
        }

        /// <summary>
        /// An unsaved addition leaves without a question. A saved entry is removed only after a
        /// confirmation that states its library item count. The removal shows up in ChangesM
        /// because its id is in `_wasM` and no longer in `_nowM`.
        /// </summary>
        void RemoveItM(HardscapeMaterial m)
        {
            if (_addedM.Contains(m.Id))
            {
                _nowM.Remove(m); _addedM.Remove(m.Id);
                _selM = _nowM.Count > 0 ? _nowM[0].Id : null;
                Build();
                return;
            }
            int uses = UsesM(m);
            string ask = "Take " + m.Name + " off the list? " + (uses == 0 ? "No library item is of it."
                : uses + (uses == 1 ? " library item is" : " library items are") + " of it. They keep the word (nothing is lost), and their card shows it as not in the list.")
                + " A project's items keep their own words. Nothing is kept until you Save the List.";
            if (!BuildUpAsk.Ask.Invoke(this, "Remove " + m.Name + "?", ask, "Remove " + m.Name, "Keep It")) return;
            _nowM.Remove(m);
            _selM = _nowM.Count > 0 ? _nowM[0].Id : null;
            Build();
        }

        /// <summary>
        /// Names are compared trimmed and with ordinal case. DrawnAs is compared untrimmed and
        /// ignoring case, so "stone" to "Stone" is no change.
        /// </summary>
        static List<string> DiffM(HardscapeMaterial a, HardscapeMaterial b)
        {
            var d = new List<string>();
            if (!string.Equals((a.Name ?? "").Trim(), (b.Name ?? "").Trim(), StringComparison.Ordinal)) d.Add("renamed it " + b.Name);
            if (!string.Equals(a.DrawnAs ?? "", b.DrawnAs ?? "", StringComparison.OrdinalIgnoreCase)) d.Add(string.IsNullOrEmpty(b.DrawnAs) ? "made it not drawn" : "drew it as " + b.DrawnAs);
            return d;
        }

        /// <summary>
        /// Builds the change sentences for the Hardscape list: additions from `_addedM`, edits from
        /// DiffM against the saved entry with the same id, and removals as saved ids that are
        /// missing from `_nowM`.
        /// </summary>
        internal List<string> ChangesM()
        {
            var all = new List<string>();
            foreach (var m in _nowM)
            {
                if (_addedM.Contains(m.Id)) { all.Add("You added " + (string.IsNullOrWhiteSpace(m.Name) ? "a new material" : m.Name) + "."); continue; }
                var was = _wasM.FirstOrDefault(x => x.Id == m.Id);
                // An entry that is neither added nor in `_wasM` has nothing to compare against and
                // is not reported.
                if (was == null) continue;
                var d = DiffM(was, m);
                if (d.Count > 0) all.Add(was.Name + ": you " + string.Join(" and ", d.ToArray()) + ".");
            }
            foreach (var was in _wasM)
                if (!_nowM.Any(x => x.Id == was.Id)) all.Add("You removed " + was.Name + ".");
            return all;
        }

        /// <summary>
        /// Refreshes Save and the foot line for Hardscape materials. Unlike FootC,
        /// HardscapeMaterials.Problem is asked even when nothing has changed, but Save still needs
        /// at least one change to turn on.
        /// </summary>
        void FootM()
        {
            var changes = ChangesM();
            string prob = HardscapeMaterials.Problem(_nowM);
            // Counts saved entries whose trimmed name differs from their saved name. Any such
            // rename switches the foot to the note that library items follow the rename.
            int renamed = _nowM.Count(m => !_addedM.Contains(m.Id) && _wasM.Any(w => w.Id == m.Id && !string.Equals((w.Name ?? "").Trim(), (m.Name ?? "").Trim(), StringComparison.Ordinal)));
            string id = renamed > 0
                ? " A rename carries the library's items of it along; a project's items keep their own words."
                : " No item changes.";
            SaveBtn.IsEnabled = changes.Count > 0 && prob == null;
            SaveBtn.ToolTip = prob ?? (changes.Count == 0 ? "Nothing changed yet" : "Writes the list." + id);
            ToolTipService.SetShowOnDisabled(SaveBtn, true);
            if (changes.Count > 0)
                Say("Not saved yet. " + string.Join(" ", changes) + (prob != null ? " " + prob : "") + id, true);
            else
                Say(_nowM.Count + (_nowM.Count == 1 ? " material" : " materials") + " in the list. Nothing to save.", false);
        }

        /// <summary>
        /// Saves the Hardscape list only when there is a change and no problem. The number returned
        /// by Db.SaveHardscapeMaterials is reported as library items following a new name. On
        /// failure nothing is reloaded and the edits stay. On success LoadM makes the saved list
        /// the new baseline.
        /// </summary>
        void SaveM()
        {
            var changes = ChangesM();
            string prob = HardscapeMaterials.Problem(_nowM);
            if (changes.Count == 0) return;
            if (prob != null) { Say(prob, true); return; }
            int carried;
            try { carried = Db.SaveHardscapeMaterials(_nowM); }
            catch (Exception ex)
            {
                Fault.Note("EditListsWindow — the Hardscape Materials list was not saved", ex);
                Say("Not saved: " + ex.Message + " Nothing changed.", true);
                return;
            }
            Saved = true;
            LoadM();
            Build();
            Say("Saved. " + string.Join(" ", changes)
                + (carried > 0 ? " " + carried + (carried == 1 ? " library item follows" : " library items follow") + " the new name." : ""), false);
        }

        // ─────────────────────────────────────────────────────────────────
        // THE PAINT COLOURS LIST: the words a wall's painted face is picked
        // from in the Parts window (never typed there, so the choice survives).
        // A change never reaches a wall already saved: its variant keeps its
        // own words.
        // ─────────────────────────────────────────────────────────────────

        public const string SubjPaints = "paints";
        /// <summary>
        /// `_wasP` is the paint list as parsed from the setting and `_nowP` is its edited copy,
        /// matched by Id. `_addedP` holds ids added since the last load.
        /// </summary>
        List<PaintColour> _wasP = new List<PaintColour>();
        List<PaintColour> _nowP = new List<PaintColour>();
        readonly HashSet<string> _addedP = new HashSet<string>(StringComparer.Ordinal);
        string _selP;
        /// <summary>
        /// True when the setting read back null, taken as a list never saved. What It Is then
        /// mentions the starter colours.
        /// </summary>
        bool _neverSavedP;

        /// <summary>The saved Paint Colours list apart, or the starter five when it has never been saved.</summary>
        internal static List<PaintColour> PaintList()
        {
            try { return PaintColours.Parse(Db.GetSetting("list_paint_colours")); }
            catch (Exception ex) { Fault.Note("EditListsWindow — the Paint Colours list was not read", ex); return PaintColours.Starters(); }
        }

        /// <summary>Saves the Paint Colours list apart: what the Parts window asks.</summary>
        internal static void SavePaintList(List<PaintColour> list)
        {
            Db.SetSetting("list_paint_colours", PaintColours.Write(list));
        }

        /// <summary>
        /// Opens Edit Lists at the Paint Colours list — the Parts window's Colours… asks;
        /// true when the user saved a change.
        /// </summary>
        public static bool OpenPaints(System.Windows.Window owner)
        {
            var win = new EditListsWindow(SubjPaints);
            if (owner != null) try { win.Owner = owner; } catch { }
            win.ShowDialog();
            return win.Saved;
        }

        /// <summary>
        /// Reloads the paint list. A failed read is noted and leaves `raw` null, so it is treated
        /// like a list never saved. The setting is parsed as it is, and the working copy is made
        /// from separate copies of each entry.
        /// </summary>
        void LoadP()
        {
            string raw = null;
            try { raw = Db.GetSetting("list_paint_colours"); }
            catch (Exception ex) { Fault.Note("EditListsWindow — the Paint Colours list was not read", ex); }
            _neverSavedP = raw == null;
            _wasP = PaintColours.Parse(raw);
            _nowP = _wasP.Select(p => p.Copy()).ToList();
            _addedP.Clear();
            if (_selP == null || !_nowP.Any(p => p.Id == _selP)) _selP = _nowP.Count > 0 ? _nowP[0].Id : null;
        }

        PaintColour SelP { get { return _nowP.FirstOrDefault(p => p.Id == _selP); } }

        bool ChangedP(PaintColour p)
        {
            if (_addedP.Contains(p.Id)) return true;
            var was = _wasP.FirstOrDefault(x => x.Id == p.Id);
            return was == null || DiffP(was, p).Count > 0;
        }

        /// <summary>
        /// A brush for a paint swatch. An empty normalised hex, or one that ColorConverter cannot
        /// read, gives a transparent brush, so a bad swatch shows nothing rather than throwing.
        /// </summary>
        Brush Swatch(string hex)
        {
            string n = PaintColours.NormHex(hex);
            if (n.Length == 0) return System.Windows.Media.Brushes.Transparent;
            try { return new SolidColorBrush((Color)ColorConverter.ConvertFromString(n)); }
            catch { return System.Windows.Media.Brushes.Transparent; }
        }

        /// <summary>
        /// Redraws the paint list, filtered by a case-insensitive substring of the name.
        /// </summary>
        void FillListP()
        {
            ListHost.Children.Clear();
            string q = (Search.Text ?? "").Trim();
            SearchHint.Visibility = q.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            var shown = _nowP.Where(p => q.Length == 0 || (p.Name ?? "").IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            ListHost.Children.Add(new Border
            {
                Background = Hn.Br(this, "HnKeyCell"), Padding = new Thickness(8, 3, 8, 3),
                Child = new TextBlock { Text = "Paint Colours  ·  " + shown.Count, FontSize = 10.5, FontWeight = FontWeights.SemiBold, Foreground = Hn.Br(this, "HnInk3") }
            });
            foreach (var p in shown) ListHost.Children.Add(ListRowP(p));
            if (_nowP.Count == 0) ListHost.Children.Add(Hn.Hint(this, "The list is empty. ＋ Add a Colour starts it; a wall's painted face picks its colour from here."));
        }

        /// <summary>
        /// One paint row: a small swatch docked left and the name, amber when changed.
        /// </summary>
        UIElement ListRowP(PaintColour p)
        {
            bool sel = p.Id == _selP;
            bool changed = ChangedP(p);
            var row = new DockPanel { Margin = new Thickness(6, 3, 6, 3) };
            var swatch = new Border
            {
                Width = 18, Height = 12, Background = Swatch(p.Hex),
                BorderBrush = Hn.Br(this, "HnEdge"), BorderThickness = new Thickness(1), Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center
            };
            DockPanel.SetDock(swatch, Dock.Left);
            row.Children.Add(swatch);
            row.Children.Add(new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(p.Name) ? "(no name yet)" : p.Name, FontSize = 11.5,
                VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis,
                Foreground = changed ? Hn.Br(this, "HnAmber") : sel ? Hn.Br(this, "HnSelInk") : Hn.Br(this, "HnInk")
            });
            var b = new Border { Child = row };
            b.Background = sel ? Hn.Br(this, "HnSel") : System.Windows.Media.Brushes.Transparent;
            b.Cursor = System.Windows.Input.Cursors.Hand;
            b.BorderBrush = Hn.Br(this, "HnRowLine"); b.BorderThickness = new Thickness(0, 0, 0, 1);
            b.MouseLeftButtonUp += (s, e) => { _selP = p.Id; Build(); };
            return b;
        }

        /// <summary>
        /// Fills the paint card: the name and an optional swatch hex, plus Remove. The What It Is
        /// text follows.
        /// </summary>
        void BuildCardP()
        {
            CardHost.Children.Clear();
            var p = SelP;
            if (p == null)
            {
                CardHost.Children.Add(Hn.Group(this, "Paint Colours", null, null, Hn.Hint(this, "Pick an entry on the left, or add one. A wall's painted face picks its colour from this list.")));
                CardHost.Children.Add(WhatItIsP());
                return;
            }
            var fields = Hn.Table(this, 120);

            var name = Hn.Box(this, p.Name ?? "", s => { if (_building) return; p.Name = s; FillListP(); FootP(); });
            name.ToolTip = "Its name, as the Parts window, the schedule and the tables print it (\"Signal White RAL 9003\")";
            Hn.RowCell(this, fields, "Name", name);

            // THE SWATCH — optional; only the list and the Parts window show it.
            var sw = new Border { Width = 28, Height = 16, Background = Swatch(p.Hex),
                BorderBrush = Hn.Br(this, "HnEdge"), BorderThickness = new Thickness(1), Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            // Each keystroke stores PaintColours.NormHex of the typed text, while the box keeps
            // what was typed. The swatch beside it is recoloured in place instead of rebuilding
            // the card, so typing is not interrupted.
            var hex = Hn.Box(this, p.Hex ?? "", s => { if (_building) return; p.Hex = PaintColours.NormHex(s); sw.Background = Swatch(p.Hex); FillListP(); FootP(); });
            hex.Width = 90;
            hex.ToolTip = "Its swatch, #RRGGBB (optional): only the list and the Parts window show it; nothing is drawn in it.";
            var swRow = new StackPanel { Orientation = Orientation.Horizontal };
            swRow.Children.Add(hex);
            swRow.Children.Add(sw);
            Hn.RowCell(this, fields, "Swatch", swRow);

            var remove = Hn.BtnSmall(this, "✕ Remove…", () => RemoveItP(p));
            remove.Margin = new Thickness(8, 0, 0, 0);
            CardHost.Children.Add(Hn.Group(this, string.IsNullOrWhiteSpace(p.Name) ? "A New Colour" : p.Name, null, ChangedP(p) ? "amber" : null, fields, false, false, null, remove));
            CardHost.Children.Add(WhatItIsP());
        }

        UIElement WhatItIsP()
        {
            return Hn.Group(this, "What It Is", null, null, Hn.Hint(this,
                "The colours a wall's face with no cladding is painted: the Parts window picks Paint from here, and a colour typed there joins this list when the parts are saved. A rename or a removal here never changes a wall already saved: its variant keeps its own words."
                + (_neverSavedP ? " Five common RAL colours start the list until you first save it." : "")));
        }

        /// <summary>
        /// Adds a blank paint colour, marks it as added and selects it, clearing the search so it
        /// can be seen.
        /// </summary>
        void AddNewP()
        {
            var p = new PaintColour { Id = Guid.NewGuid().ToString("N"), Name = "", Hex = "" };
            _nowP.Add(p); _addedP.Add(p.Id); _selP = p.Id;
            Search.Text = "";
            Build();
            Say("Name it, then Save the List.", true);
        }

        /// <summary>
        /// An unsaved addition leaves without a question. A saved colour is removed after a
        /// confirmation and shows up in ChangesP as a removal.
        /// </summary>
        void RemoveItP(PaintColour p)
        {
            if (_addedP.Contains(p.Id))
            {
                _nowP.Remove(p); _addedP.Remove(p.Id);
                _selP = _nowP.Count > 0 ? _nowP[0].Id : null;
                Build();
                return;
            }
            string ask = "Take " + p.Name + " off the list? A wall already painted it keeps the words. Nothing is kept until you Save the List.";
            if (!BuildUpAsk.Ask.Invoke(this, "Remove " + p.Name + "?", ask, "Remove " + p.Name, "Keep It")) return;
            _nowP.Remove(p);
            _selP = _nowP.Count > 0 ? _nowP[0].Id : null;
            Build();
        }

        /// <summary>
        /// Swatches are compared after NormHex on both sides, so "#aabbcc" against "#AABBCC" may
        /// count as no change, depending on NormHex. The phrase checks the raw `b.Hex` for
        /// emptiness.
        /// </summary>
        static List<string> DiffP(PaintColour a, PaintColour b)
        {
            var d = new List<string>();
            if (!string.Equals((a.Name ?? "").Trim(), (b.Name ?? "").Trim(), StringComparison.Ordinal)) d.Add("renamed it " + b.Name);
            if (!string.Equals(PaintColours.NormHex(a.Hex), PaintColours.NormHex(b.Hex), StringComparison.Ordinal)) d.Add(string.IsNullOrEmpty(b.Hex) ? "took its swatch off" : "gave it the swatch " + b.Hex);
            return d;
        }

        /// <summary>
        /// Builds the paint change sentences: additions, edits against the saved entry with the
        /// same id, and saved ids no longer present.
        /// </summary>
        internal List<string> ChangesP()
        {
            var all = new List<string>();
            foreach (var p in _nowP)
            {
                if (_addedP.Contains(p.Id)) { all.Add("You added " + (string.IsNullOrWhiteSpace(p.Name) ? "a new colour" : p.Name) + "."); continue; }
                var was = _wasP.FirstOrDefault(x => x.Id == p.Id);
                if (was == null) continue;
                var d = DiffP(was, p);
                if (d.Count > 0) all.Add(was.Name + ": you " + string.Join(" and ", d.ToArray()) + ".");
            }
            foreach (var was in _wasP)
                if (!_nowP.Any(x => x.Id == was.Id)) all.Add("You removed " + was.Name + ".");
            return all;
        }

        /// <summary>
        /// Refreshes Save and the foot line for paints. PaintColours.Problem is asked every time,
        /// but Save also needs at least one change.
        /// </summary>
        void FootP()
        {
            var changes = ChangesP();
            string prob = PaintColours.Problem(_nowP);
            SaveBtn.IsEnabled = changes.Count > 0 && prob == null;
            SaveBtn.ToolTip = prob ?? (changes.Count == 0 ? "Nothing changed yet" : "Writes the list. No wall changes.");
            ToolTipService.SetShowOnDisabled(SaveBtn, true);
            if (changes.Count > 0)
                Say("Not saved yet. " + string.Join(" ", changes) + (prob != null ? " " + prob : "") + " No wall changes.", true);
            else
                Say(_nowP.Count + (_nowP.Count == 1 ? " colour" : " colours") + " in the list. Nothing to save.", false);
        }

        /// <summary>
        /// Writes the whole paint list through SavePaintList when something changed and there is no
        /// problem. It then reloads, which also clears `_neverSavedP` once the setting exists.
        /// </summary>
        void SaveP()
        {
            var changes = ChangesP();
            string prob = PaintColours.Problem(_nowP);
            if (changes.Count == 0) return;
            if (prob != null) { Say(prob, true); return; }
            try { SavePaintList(_nowP); }
            catch (Exception ex)
            {
                Fault.Note("EditListsWindow — the Paint Colours list was not saved", ex);
                Say("Not saved: " + ex.Message + " Nothing changed.", true);
                return;
            }
            Saved = true;
            LoadP();
            Build();
            Say("Saved. " + string.Join(" ", changes) + " No wall changed.", false);
        }

        // ─────────────────────────────────────────────────────────────────
        // THE USAGES LIST: what a place, a plant or a piece is for — its
        // name, code, colour, words and the kinds it is offered to.
        //
        // With no project open this is the library's list; with a project
        // open a change is this project's alone (a project's own word, or the
        // library's changed here) and the library stays untouched.
        //
        // A usage is counted in nothing. An allocation stores its id, so a
        // renamed usage still answers. Removing asks first, naming what in the
        // open drawing wears it.
        // ─────────────────────────────────────────────────────────────────

        public const string SubjUsages = "usages";
        /// <summary>
        /// `_usWas` is the usages as loaded and `_usNow` is their edited copy, matched by Id.
        /// `_usAdded` holds the ids added since the last load.
        /// </summary>
        List<Usage> _usWas = new List<Usage>();
        List<Usage> _usNow = new List<Usage>();
        readonly HashSet<string> _usAdded = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Moves chosen in the remove and untick asks. Each entry carries the usage id, the target
        /// id, and a kind, or "" for every kind. They are written only by UsSave and are cleared on
        /// each UsLoad.
        /// </summary>
        readonly List<UsageMove> _usMoves = new List<UsageMove>();
        /// <summary>
        /// The open drawing's file name without its extension, used in the worn texts. It is read
        /// once, with `_worn`.
        /// </summary>
        string _dwg = "";
        /// <summary>
        /// True when a project is open. It decides whether usage edits go to the project or the
        /// library, and whether Offer to the Library can appear.
        /// </summary>
        bool _usJob;
        /// <summary>
        /// An action to run once the window has closed. It is set by ChangeInProfile and chained by
        /// UsSave for moves.
        /// </summary>
        Action _after;

        /// <summary>
        /// Opens Edit Lists with the Usages list in view — the Allocation box's
        /// ✎ lands here, selecting the usage it was asked about when it names
        /// one. True when the user saved.
        /// </summary>
        public static bool OpenUsages(string usageId)
        {
            var dlg = new EditListsWindow(SubjUsages, usageId);
            dlg.ShowDialog();
            return dlg.Saved;
        }

        /// <summary>Opens the Usages list with no usage asked about.</summary>
        public static void OpenAlone()
        {
            OpenUsages(null);
        }

        /// <summary>
        /// Reloads the usages and the Site Use rules, and clears the pending additions and moves.
        /// UsLoad runs after every save too. The `_usRead` flag makes the drawing read and the
        /// Closed handler happen only on the first call, so `_worn` is the state of the drawing
        /// when the window opened.
        /// </summary>
        void UsLoad()
        {
            try { _usJob = Db.CurrentProjectId().Length > 0; } catch { _usJob = false; }
            try { _usWas = Db.Usages(false); }
            catch (Exception ex) { Fault.Note("EditListsWindow — the usage lists were not read", ex); _usWas = new List<Usage>(); }
            _usNow = _usWas.Select(u => u.Copy()).ToList();
            _usAdded.Clear();
            _usMoves.Clear();
            // If the rules cannot be resolved, an empty SiteUseRules is used and the rules card
            // shows whatever UsageCard.Rules makes of it.
            try { _rules = SiteUseRules.Resolve(); }
            catch (Exception ex) { Fault.Note("EditListsWindow — the Site Use numbers", ex); _rules = new SiteUseRules(); }

            // What wears the usages is read once, when the list is first
            // loaded, from the open drawing.
            if (!_usRead)
            {
                _usRead = true;
                try
                {
                    Document doc = AcApp.DocumentManager.MdiActiveDocument;
                    if (doc != null)
                    {
                        _dwg = System.IO.Path.GetFileNameWithoutExtension(doc.Name ?? "") ?? "";
                        // Reads what wears each usage in the active document. If no document is
                        // active, `_worn` stays null and every worn text reads "no drawing is
                        // open".
                        _worn = Drawing.SiteUse.SiteUseFacts.Now(doc, true, false, false);
                    }
                }
                catch (Exception ex)
                {
                    Fault.Note("EditListsWindow — what wears the usages was not read", ex);
                    _worn = null;
                }
                // The Closed handler takes `_after` and clears it before posting it, so the action
                // runs at most once, and after the close has finished rather than inside it.
                Closed += (s, e) =>
                {
                    var a = _after; _after = null;
                    if (a != null) Dispatcher.BeginInvoke(a);
                };
            }

            // A selection that is still present is kept, including the usageId given to the
            // constructor. Otherwise the first usage in group order is selected.
            if (_usSel == null || !_usNow.Any(u => u.Id == _usSel)) _usSel = UsOrdered().Select(u => u.Id).FirstOrDefault();
        }

        Usage UsSelU { get { return _usNow.FirstOrDefault(u => u.Id == _usSel); } }

        /// <summary>The usages in the order of their groups.</summary>
        List<Usage> UsOrdered()
        {
            return UsageCard.Groups
                .SelectMany(g => _usNow.Where(u => UsageCard.Group(u) == g))
                .ToList();
        }

        /// <summary>
        /// True for a usage added in this session, or for one where UsDiff finds a change against
        /// its saved copy.
        /// </summary>
        bool UsChanged(Usage u)
        {
            if (_usAdded.Contains(u.Id)) return true;
            var was = _usWas.FirstOrDefault(x => x.Id == u.Id);
            return was == null || UsDiff(was, u).Count > 0;
        }

        /// <summary>
        /// Redraws the usages, one header per group that has matches. A usage matches on a
        /// case-insensitive substring of its name or on its whole code. Groups with no match get no
        /// header, so an empty ListHost after the loop means the search matched nothing.
        /// </summary>
        void UsFillList()
        {
            ListHost.Children.Clear();
            string q = (Search.Text ?? "").Trim();
            SearchHint.Visibility = q.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            foreach (string g in UsageCard.Groups)
            {
                var shown = _usNow.Where(u => UsageCard.Group(u) == g
                    && (q.Length == 0 || (u.Name ?? "").IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0
                        || string.Equals((u.Code ?? "").Trim(), q, StringComparison.OrdinalIgnoreCase))).ToList();
                if (shown.Count == 0) continue;
                ListHost.Children.Add(new Border
                {
                    Background = Hn.Br(this, "HnKeyCell"), Padding = new Thickness(8, 3, 8, 3),
                    Child = new TextBlock { Text = g + "  ·  " + shown.Count, FontSize = 10.5, FontWeight = FontWeights.SemiBold, Foreground = Hn.Br(this, "HnInk3") }
                });
                // Rows in the "Zones" group are drawn with the zone swatch and the zone count.
                foreach (var u in shown) ListHost.Children.Add(UsRow(u, g == "Zones"));
            }
            if (_usNow.Count == 0)
            {
                ListHost.Children.Add(Hn.Hint(this, "The list is empty. ＋ Add a Usage starts it; Usage Allocation offers each kind the usages ticked to it here."));
                return;
            }
            if (ListHost.Children.Count == 0) ListHost.Children.Add(Hn.Hint(this, "No usage is called " + q + "."));
        }

        /// <summary>
        /// Parses a usage colour. A blank colour falls back to #9AA3AD, and an unreadable one to
        /// 154, 163, 173, which is the same grey. So new and broken usages look alike.
        /// </summary>
        static Color Hex(string hex)
        {
            try { return (Color)ColorConverter.ConvertFromString(string.IsNullOrWhiteSpace(hex) ? "#9AA3AD" : hex.Trim()); }
            catch { return Color.FromRgb(154, 163, 173); }
        }

        /// <summary>A word's mark: its fill, or (a zone's pool) its open dashed edge.</summary>
        static FrameworkElement Swatch(Usage u, bool zone, double w, double h)
        {
            Color c = Hex(u.Colour);
            if (zone)
                return new Rectangle
                {
                    Width = w, Height = h,
                    Fill = new SolidColorBrush(Color.FromRgb(37, 39, 39)),
                    Stroke = new SolidColorBrush(c), StrokeThickness = 1.5,
                    StrokeDashArray = new DoubleCollection { 2, 1.5 }
                };
            return new Rectangle { Width = w, Height = h, Fill = new SolidColorBrush(c), Stroke = new SolidColorBrush(Color.FromRgb(142, 145, 140)), StrokeThickness = 1 };
        }

        /// <summary>The short worn read on a row's right — what wears it in the open drawing (<see cref="_worn"/>).</summary>
        string WornShort(Usage u, bool zoneGroup)
        {
            if (_worn == null) return "";
            var w = _worn.Of(u.Id);
            if (zoneGroup && w.Zones > 0)
                return w.Zones + (w.Zones == 1 ? " zone" : " zones") + (w.Things > w.Zones ? " · " + (w.Things - w.Zones) : "");
            return w.Things.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// One usage row: a swatch docked left, the worn figure docked right, and the name. The
        /// name is amber when changed, and its tooltip says whether the usage is the project's own
        /// or a library usage changed here.
        /// </summary>
        UIElement UsRow(Usage u, bool zoneGroup)
        {
            bool sel = u.Id == _usSel;
            bool changed = UsChanged(u);
            var row = new DockPanel { Margin = new Thickness(6, 3, 6, 3) };
            var sw = Swatch(u, zoneGroup, 30, 14);
            sw.Margin = new Thickness(0, 0, 6, 0);
            DockPanel.SetDock(sw, Dock.Left);
            row.Children.Add(sw);
            var code = new TextBlock
            {
                Text = WornShort(u, zoneGroup), FontSize = 10.5, FontFamily = new FontFamily("Consolas"),
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = sel ? new SolidColorBrush(Color.FromRgb(198, 216, 236)) : Hn.Br(this, "HnInk3"),
                Margin = new Thickness(6, 0, 0, 0),
                ToolTip = _worn == null ? "No drawing is open: nothing is counted" : "How many things in " + _dwg + " wear it"
            };
            DockPanel.SetDock(code, Dock.Right);
            row.Children.Add(code);
            row.Children.Add(new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(u.Name) ? "(no name yet)" : u.Name, FontSize = 11.5,
                VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis,
                Foreground = changed ? Hn.Br(this, "HnAmber") : sel ? Hn.Br(this, "HnSelInk") : Hn.Br(this, "HnInk"),
                ToolTip = u.IsProjects ? (u.Origin == "project" ? "This project's own word" : "The library's, changed in this project") : null
            });
            var b = new Border { Child = row };
            b.Background = sel ? Hn.Br(this, "HnSel") : System.Windows.Media.Brushes.Transparent;
            b.Cursor = System.Windows.Input.Cursors.Hand;
            // A compact row: about one name line.
            b.Height = 21;
            b.BorderBrush = Hn.Br(this, "HnRowLine"); b.BorderThickness = new Thickness(0, 0, 0, 1);
            // A click selects the usage and rebuilds the whole window, so the card and the rules
            // follow.
            b.MouseLeftButtonUp += (s, e) => { _usSel = u.Id; Build(); };
            return b;
        }

        // What wears the usages in the open drawing; null when no drawing was
        // open when it was read.
        Drawing.SiteUse.SiteUseRead _worn;
        /// <summary>
        /// Set on the first UsLoad, so the drawing read and the Closed hookup are never repeated.
        /// </summary>
        bool _usRead;
        /// <summary>The Site Use numbers of the Code Profile, resolved once per load.</summary>
        SiteUseRules _rules = new SiteUseRules();
        /// <summary>A length as the suite's units say it.</summary>
        string LenMm(double mm) { return Core.Types.MadeUnits.Said(mm); }

        /// <summary>
        /// Fills the usage card: name, the library for new usages, code, colour, the kinds it is
        /// offered to, words and what wears it. Below it come Offer to the Library or Remove, the
        /// read-only rules and What It Is. Zone usages get the zone swatch and zone wording.
        /// </summary>
        void UsBuildCard()
        {
            CardHost.Children.Clear();
            var u = UsSelU;
            if (u == null)
            {
                CardHost.Children.Add(Hn.Group(this, "Usages", null, null,
                    Hn.Hint(this, "Pick a usage on the left, or add one. Usage Allocation offers each kind the usages ticked to it here.")));
                CardHost.Children.Add(UsWhatItIs());
                return;
            }
            bool zone = UsageCard.Group(u) == "Zones";
            var fields = Hn.Table(this, 120);

            var name = Hn.Box(this, u.Name ?? "", s => { if (_building) return; u.Name = s; UsFillList(); Foot(); });
            name.ToolTip = "Its name, as Usage Allocation, a plan label and the Usage Plan's legend show it. A rename keeps its id.";
            Hn.RowCell(this, fields, "Name", name);

            // Only a usage not saved yet picks its library.
            if (_usAdded.Contains(u.Id))
            {
                // A pool not found in Usage.Pools shows the first segment as selected without
                // changing `u.Pool`.
                int at = Array.IndexOf(Usage.Pools, u.Pool);
                var pool = Hn.Seg(this, Usage.Pools.Select(UsageCard.PoolWord).ToArray(), at < 0 ? 0 : at, i =>
                {
                    u.Pool = Usage.Pools[i];
                    // Switching pool keeps only a "Usage Zone" offer and drops every other ticked
                    // kind, because the tick list is rebuilt from UsageCard.KindsOfPool for the
                    // new pool.
                    u.OfferedTo = (u.OfferedTo ?? new List<string>()).Where(k => k == "Usage Zone").ToList();
                    Build();
                });
                pool.Margin = new Thickness(0);
                pool.Width = 360; pool.HorizontalAlignment = HorizontalAlignment.Left;
                Hn.RowCell(this, fields, "Library", pool);
            }

            var codeRow = new StackPanel { Orientation = Orientation.Horizontal };
            var codeHint = new TextBlock
            {
                FontSize = 11.5, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0),
                TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 380
            };
            // Recomputes the hint beside the code box. When the code and the pool match the saved
            // usage and UsageCard.CheckCode is satisfied, it shows the plain description.
            // Otherwise it shows the check's word: mid-grey when acceptable, amber when not.
            Action sayCode = () =>
            {
                var was = _usWas.FirstOrDefault(x => x.Id == u.Id);
                bool same = was != null && UsageCard.Norm(was.Code) == UsageCard.Norm(u.Code) && was.Pool == u.Pool;
                var check = UsageCard.CheckCode(u.Code, u.Pool, _usNow, u.Id, u.Name);
                if (same && check.Ok)
                {
                    codeHint.Text = "the letters a plan label and a tag show";
                    codeHint.Foreground = Hn.Br(this, "HnInk3");
                }
                else
                {
                    codeHint.Text = check.Word;
                    codeHint.Foreground = check.Ok ? Hn.Br(this, "HnInk2") : Hn.Br(this, "HnAmber");
                }
                codeHint.ToolTip = codeHint.Text;
            };
            // The stored code is always the UsageCard.Norm form of what was typed. The box allows
            // two characters and upper-cases them as they are typed.
            var code = Hn.Box(this, u.Code ?? "", s => { if (_building) return; u.Code = UsageCard.Norm(s); sayCode(); UsFillList(); Foot(); });
            code.Width = 64;
            code.FontFamily = new FontFamily("Consolas");
            code.MaxLength = 2;
            code.CharacterCasing = CharacterCasing.Upper;
            code.ToolTip = "Two letters, unique in its library only. Read, never stamped: changing it re-stamps nothing.";
            codeRow.Children.Add(code);
            codeRow.Children.Add(codeHint);
            // Run once now so the hint is right before any typing.
            sayCode();
            Hn.RowCell(this, fields, "Code", codeRow);

            var colourRow = new StackPanel { Orientation = Orientation.Horizontal };
            var sw = Swatch(u, zone, 34, 16);
            sw.VerticalAlignment = VerticalAlignment.Center;
            colourRow.Children.Add(sw);
            colourRow.Children.Add(new TextBlock
            {
                Text = (u.Colour ?? "").ToUpperInvariant(), FontFamily = new FontFamily("Consolas"), FontSize = 11.5,
                Margin = new Thickness(6, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center, Foreground = Hn.Br(this, "HnInk")
            });
            colourRow.Children.Add(Hn.BtnSmall(this, "Pick a Colour…", () => PickColour(u)));
            colourRow.Children.Add(new TextBlock
            {
                Text = zone ? "a zone shows it as its dashed edge" : "its colour on the Usage Plan, when it is the first ticked on a thing",
                FontSize = 11.5, Foreground = Hn.Br(this, "HnInk3"), Margin = new Thickness(6, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis
            });
            Hn.RowCell(this, fields, "Colour", colourRow);

            var offer = new WrapPanel();
            // Builds one tick box per kind. Unticking first goes through TickOff, and if that
            // declines, the box is ticked again and nothing changes. The offered list is then
            // rebuilt without every entry UsageKinds.Matches pairs with this kind, and the kind is
            // added back if ticked. So variant spellings of a kind collapse to one entry.
            Action<string, string> tick = (kind, label) =>
            {
                var cb = new CheckBox
                {
                    Content = label, IsChecked = u.OfferedToKind(kind), FontSize = 11.5, Foreground = Hn.Br(this, "HnInk"),
                    Margin = new Thickness(0, 2, 10, 2), VerticalAlignment = VerticalAlignment.Center
                };
                cb.Click += (s, e) =>
                {
                    if (_building) return;
                    if (cb.IsChecked != true && !TickOff(u, kind)) { cb.IsChecked = true; return; }
                    var kinds = (u.OfferedTo ?? new List<string>()).Where(k => !UsageKinds.Matches(k, kind)).ToList();
                    if (cb.IsChecked == true) kinds.Add(kind);
                    u.OfferedTo = kinds;
                    UsFillList();
                    Foot();
                };
                offer.Children.Add(cb);
            };
            // The Usage Zone tick is offered only for the "hs" and "ss" pools. Other pools show
            // just their own kinds.
            if (u.Pool == "hs" || u.Pool == "ss") tick("Usage Zone", "Usage Zones (LSZONE)");
            foreach (string k in UsageCard.KindsOfPool(u.Pool, _usNow)) tick(k, k);
            Hn.RowCell(this, fields, "Offered To", offer);

            // Words changes refresh only the foot, because no list row shows the words.
            var words = Hn.Box(this, u.Words ?? "", s => { if (_building) return; u.Words = s; Foot(); });
            words.TextWrapping = TextWrapping.Wrap;
            words.MinHeight = 34;
            words.VerticalContentAlignment = VerticalAlignment.Top;
            words.ToolTip = "What a plan label and Usage Allocation say about it — words, never a number of a rule";
            Hn.RowCell(this, fields, "Words", words);
            Hn.RowCell(this, fields, "Worn By", WornBy(u, zone));

            var buttons = new StackPanel { Orientation = Orientation.Horizontal };
            // Offer to the Library appears only with a project open, for a usage IsProjects marks,
            // and once it has been saved.
            if (_usJob && u.IsProjects && !_usAdded.Contains(u.Id))
            {
                var toLibrary = Hn.BtnSmall(this, "Offer to the Library…", () => OfferToLibrary(u));
                toLibrary.Margin = new Thickness(0, 0, 6, 0);
                toLibrary.ToolTip = "Every project is offered it; this project keeps it as it is";
                buttons.Children.Add(toLibrary);
            }
            var remove = Hn.BtnSmall(this, "✕ Remove…", () => UsRemove(u));
            remove.ToolTip = "Remove This Usage… — asks first, naming what wears it";
            buttons.Children.Add(remove);
            // The subtitle adds where the usage comes from: Origin "project" or "changed"; any
            // other origin adds nothing.
            string sub = UsageCard.Kind(u) + (u.Origin == "project" ? " · this project's" : u.Origin == "changed" ? " · the library's, changed here" : "");
            CardHost.Children.Add(Hn.Group(this, string.IsNullOrWhiteSpace(u.Name) ? "A New Usage" : u.Name, sub,
                UsChanged(u) ? "amber" : null, fields, false, false, null, buttons));
            CardHost.Children.Add(ItsRules(u));
            CardHost.Children.Add(UsWhatItIs());
        }

        /// <summary>What wears the usage in the open drawing, by sort, with a zone's area.</summary>
        UIElement WornBy(Usage u, bool zone)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(4, 1, 4, 1) };
            if (_worn == null)
            {
                row.Children.Add(new TextBlock { Text = "no drawing is open: nothing is counted", FontSize = 11.5, Foreground = Hn.Br(this, "HnInk3") });
                return row;
            }
            var w = _worn.Of(u.Id);
            var parts = new List<string>();
            double factor = 1;
            string unit = "m²";
            try
            {
                Document doc = AcApp.DocumentManager.MdiActiveDocument;
                if (doc != null)
                {
                    factor = CountEngine.JobAreaPerUnitOf(doc.Database) * BillUnits.AreaFactor();
                    unit = BillUnits.AreaWord();
                }
            }
            catch { factor = 1; }
            Func<double, string> area = raw => (raw * factor).ToString("0.0", CultureInfo.InvariantCulture);
            if (w.Zones > 0) parts.Add(w.Zones + (w.Zones == 1 ? " zone · " : " zones · ") + area(w.ZoneArea) + " " + unit);
            if (w.Areas > 0) parts.Add(w.Areas + (w.Areas == 1 ? " area" : " areas"));
            if (w.Pieces > 0) parts.Add(w.Pieces + (w.Pieces == 1 ? " piece or plant" : " pieces and plants"));
            if (w.Other > 0) parts.Add(w.Other + (w.Other == 1 ? " thing a tool drew" : " things the tools drew"));
            row.Children.Add(new TextBlock
            {
                Text = (parts.Count == 0 ? "nothing" : string.Join(" · ", parts)) + (parts.Count == 0 ? " in " : " on ") + _dwg + " (open)",
                FontSize = 11.5, Foreground = Hn.Br(this, "HnInk"), VerticalAlignment = VerticalAlignment.Center
            });
            // Lists at most four Over entries with their scaled areas, adding "…" when there are
            // more. With nothing worn at all, it notes instead that closed drawings are not read.
            string over = w.Over.Count > 0
                ? "over " + string.Join(" + ", w.Over.Take(4).Select(kv => kv.Key + " " + area(kv.Value))) + (w.Over.Count > 4 ? " …" : "") + ", never added to them"
                : parts.Count == 0 ? "closed drawings are not read here" : "";
            if (over.Length > 0)
                row.Children.Add(new TextBlock
                {
                    Text = over, FontSize = 11.5, Foreground = Hn.Br(this, "HnInk3"), Margin = new Thickness(6, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 300, ToolTip = over
                });
            return row;
        }

        /// <summary>
        /// The usage's rules card: every number a check reads for the usage,
        /// read from Code Profile ▸ Site Use and shown read-only, with a button
        /// that opens the Code Profile with those tiles lit.
        /// </summary>
        UIElement ItsRules(Usage u)
        {
            var rows = UsageCard.Rules(u.Id, _rules, LenMm);
            int lit = UsageCard.Tiles(rows);
            // A blank profile name is shown as "Default".
            string profile = string.IsNullOrEmpty(_rules.ProfileName) ? "Default" : _rules.ProfileName;
            var col = new StackPanel();
            Button change = null;
            if (lit > 0)
            {
                var keys = rows.Where(x => x.Key.Length > 0).Select(x => x.Key).ToList();
                change = Hn.BtnSmall(this, "Change in Code Profile ▸", () => ChangeInProfile(u, keys));
                change.ToolTip = "Opens Code Profile ▸ Site Use with " + (lit == 1 ? "its tile" : "these " + lit + " tiles")
                    + " lit, each with its own Override… (this window closes first)";
            }
            if (rows.Count > 0)
            {
                var grid = Hn.Table(this, 120);
                foreach (var rule in rows)
                {
                    var line = new DockPanel { Margin = new Thickness(4, 1, 4, 1) };
                    var where = new TextBlock { Text = rule.Hint, FontSize = 11.5, Foreground = Hn.Br(this, "HnInk3"), VerticalAlignment = VerticalAlignment.Center,
                        Margin = new Thickness(8, 0, 0, 0) };
                    DockPanel.SetDock(where, Dock.Right);
                    line.Children.Add(where);
                    var val = new StackPanel { Orientation = Orientation.Horizontal };
                    val.Children.Add(new TextBlock {
                        Text = rule.Value, FontFamily = new FontFamily("Consolas"), FontSize = 11.5,
                        Foreground = new SolidColorBrush(Color.FromRgb(138, 138, 138)), VerticalAlignment = VerticalAlignment.Center });
                    val.Children.Add(new TextBlock {
                        Text = "🔒", FontSize = 10, Foreground = Hn.Br(this, "HnInk3"), Margin = new Thickness(6, 0, 0, 0),
                        VerticalAlignment = VerticalAlignment.Center,
                        ToolTip = rule.Key.Length > 0 ? "Read from Code Profile ▸ Site Use — changed only there" : "A rule the suite ships written" });
                    line.Children.Add(val);
                    Hn.RowCell(this, grid, rule.Label, line);
                }
                col.Children.Add(grid);
            }
            col.Children.Add(Hn.Hint(this, lit > 0
                ? "Its numbers live only in the project’s Code Profile (" + profile + ", placeholder numbers, no country yet). Change in Code Profile ▸ opens Site Use with "
                  + (lit == 1 ? "this tile" : "these " + lit + " tiles") + " lit."
                : rows.Count > 0 ? "A rule the suite ships written; no number of the Code Profile is read for it."
                : "No check reads a number for this usage: it colours the Usage Plan and counts in Tables ▸ Site Figures ▸ By Usage."));
            return Hn.Group(this, "Its Rules", "read-only · Code Profile ▸ Site Use · " + profile, null, col, false, false, null, change);
        }

        UIElement UsWhatItIs()
        {
            return Hn.Group(this, "What It Is", null, null, Hn.Hint(this,
                "A word in the library with its colour, offered to the kinds ticked and worn by what you allocate; it is counted in nothing. A rename keeps its id, and Remove asks first, naming what wears it."));
        }

        /// <summary>
        /// Picks a usage colour with the Windows Forms dialog, seeded from the current colour or
        /// the fallback grey. Unlike the category picker, no colour is refused here. The result is
        /// stored as upper-case "#RRGGBB", for example 255, 128, 0 becomes "#FF8000".
        /// </summary>
        void PickColour(Usage u)
        {
            try
            {
                Color c = Hex(u.Colour);
                using (var dlg = new System.Windows.Forms.ColorDialog { FullOpen = true })
                {
                    dlg.Color = System.Drawing.Color.FromArgb(c.R, c.G, c.B);
                    if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
                    u.Colour = "#" + dlg.Color.R.ToString("X2") + dlg.Color.G.ToString("X2") + dlg.Color.B.ToString("X2");
                }
                Build();
            }
            catch (Exception ex)
            {
                Fault.Note("EditListsWindow — Pick a Colour", ex);
                Say("Pick a Colour did not open: " + ex.Message, true);
            }
        }

        /// <summary>
        /// Adds a blank usage in the selected usage's pool, or "hs" when nothing is selected, in
        /// the default grey. Its origin is "project" when a project is open and "library"
        /// otherwise. The search is cleared so the new row can be seen.
        /// </summary>
        void AddUsage_Click(object sender, RoutedEventArgs e)
        {
            var from = UsSelU;
            var u = new Usage
            {
                Id = Guid.NewGuid().ToString("N"), Pool = from != null ? from.Pool : "hs",
                Name = "", Code = "", Colour = "#9AA3AD", OfferedTo = new List<string>(),
                Origin = _usJob ? "project" : "library"
            };
            _usNow.Add(u);
            _usAdded.Add(u.Id);
            _usSel = u.Id;
            Search.Text = "";
            Build();
            Say("Name it, give it a code and tick the kinds it is offered to, then Save the List." + (_usJob ? " It is this project's own word." : " It joins the library's lists."), true);
        }

        /// <summary>
        /// Takes a usage off the lists. An unsaved addition just leaves; an
        /// existing one says first what in the open drawing wears it and
        /// where it comes off.
        /// </summary>
        void UsRemove(Usage u)
        {
            if (_usAdded.Contains(u.Id))
            {
                // The selection is cleared so that UsAfterRemove picks the first usage in group
                // order.
                _usNow.Remove(u); _usAdded.Remove(u.Id); _usSel = null; UsAfterRemove();
                return;
            }
            // With no drawing read, an empty UsageWear is used, so the counts in the texts below
            // are zero.
            var p = _worn != null ? _worn.Of(u.Id) : new Drawing.SiteUse.UsageWear();
            string fills = _worn == null
                ? "No drawing is open, so what wears it is not counted."
                : p.Things > 0
                    ? p.Things + (p.Things == 1 ? " thing" : " things") + " in " + _dwg + " (open) wear it. They keep its id and still read its name: a placed thing never loses its usage. Closed drawings are not read here."
                    : "Nothing in " + _dwg + " wears it.";
            string stops = !_usJob
                ? "It comes off the library's lists; a project that changed it keeps its own copy."
                : u.Origin == "project" ? "It is this project's own word: it comes off this project's list."
                : "It comes off this project's list only: the library keeps it, and no other project is touched.";
            string ask = fills + " " + stops + " Nothing is kept until you Save the List.";
            // Where things in the open drawing wear it, the ask offers to move them.
            if (_worn != null && p.Things > 0 && !_usAdded.Contains(u.Id))
            {
                var mv = UsageMoveAsk.Ask(this, new UsageMoveSpec
                {
                    Title = "Remove " + u.Name + "?",
                    Body = p.Things + (p.Things == 1 ? " thing" : " things") + " in " + _dwg + " (open) wear it. *Move Them* re-stamps them as one named command, one Ctrl+Z, after Save the List; a closed drawing takes the move when it opens (a Project Health row until then). *Hide From the Offer* keeps every stamp and stops offering it.",
                    OtherWord = "Hide From the Offer",
                    Targets = MoveTargets(u),
                    Note = stops + " Nothing is kept until you Save the List."
                });
                // Change leaves the usage in place. Move with a chosen target records a move for
                // every kind, shown by the "" kind. Any other answer removes the usage without
                // moving what wears it.
                if (mv.Choice == UsageMoveAnswer.Pick.Change) return;
                if (mv.Choice == UsageMoveAnswer.Pick.Move && !string.IsNullOrEmpty(mv.ToId))
                    _usMoves.Add(new Core.SiteUse.UsageMove(u.Id, mv.ToId, ""));
            }
            else if (!BuildUpAsk.Ask.Invoke(this, "Remove " + u.Name + "?", ask, "Remove " + u.Name, "Keep It")) return;
            _usNow.Remove(u);
            _usSel = null;
            UsAfterRemove();
        }

        /// <summary>The words the move offers: the same pool's, in the list's own order, less what is not saved yet.</summary>
        List<Usage> MoveTargets(Usage u)
        {
            return UsOrdered().Where(x => x.Pool == u.Pool && x.Id != u.Id && !_usAdded.Contains(x.Id)).ToList();
        }

        /// <summary>
        /// A kind is being ticked off this usage: what in the open drawing
        /// still wears it as that kind is asked about first — move them, keep
        /// theirs and stop offering it, or cancel. False when the tick stays.
        /// </summary>
        bool TickOff(Usage u, string kind)
        {
            if (_worn == null || _worn.Of(u.Id).Things == 0 || _usAdded.Contains(u.Id)) return true;
            Dictionary<string, int> worn;
            try
            {
                worn = Drawing.SiteUse.UsageMoveCommand.ByKind(AcApp.DocumentManager.MdiActiveDocument, u.Id);
            }
            catch (Exception e)
            {
                Fault.Note("EditListsWindow — what wears it by kind", e);
                return true;
            }
            // Only the stamps of the kind being unticked.
            int inKind = worn.Where(kv => UsageKinds.Matches(kind, kv.Key)).Sum(kv => kv.Value);
            // If nothing of this kind wears the usage, even though other kinds do, the untick goes
            // ahead without a question.
            if (inKind == 0) return true;
            // Usage Zone gets its own wording. Other kinds use UsageKinds.SortOf, made plural by
            // UsageDraft.Plural when more than one wears it.
            string word = kind == "Usage Zone"
                ? inKind == 1 ? "usage zone" : "usage zones"
                : (inKind == 1 ? UsageKinds.SortOf(kind) : Core.SiteUse.UsageDraft.Plural(UsageKinds.SortOf(kind)));
            var mv = UsageMoveAsk.Ask(this, new UsageMoveSpec
            {
                Title = "Stop Offering " + u.Name + " to " + (kind == "Usage Zone" ? "Usage Zones" : kind) + "?",
                Body = inKind + " " + word.ToLowerInvariant() + " in " + _dwg + " (open) wear it. *Move Them* re-stamps them as one named command, one Ctrl+Z, after Save the List; *Keep Theirs, Stop Offering* leaves their stamps and stops offering it there.",
                OtherWord = "Keep Theirs, Stop Offering", StayWord = "Cancel",
                Targets = MoveTargets(u).Where(x => x.OfferedToKind(kind)).ToList(),
                Note = "Nothing is kept until you Save the List."
            });
            if (mv.Choice == UsageMoveAnswer.Pick.Move)
            {
                // A move picked without a target records nothing, but the untick still goes ahead.
                if (!string.IsNullOrEmpty(mv.ToId)) _usMoves.Add(new Core.SiteUse.UsageMove(u.Id, mv.ToId, kind));
            }
            return mv.Choice != UsageMoveAnswer.Pick.Change;
        }

        /// <summary>
        /// Reselects the first usage in group order when the selection was cleared, then rebuilds.
        /// </summary>
        void UsAfterRemove()
        {
            if (_usSel == null) _usSel = UsOrdered().Select(x => x.Id).FirstOrDefault();
            Build();
        }

        /// <summary>
        /// Copies a saved usage of this project into the library straight away, outside Save the
        /// List. It refuses while any usage has an unsaved change.
        /// </summary>
        void OfferToLibrary(Usage u)
        {
            if (UsChanged(u)) { Say("Save the List first: " + u.Name + " has a change not saved.", true); return; }
            if (UsChanges().Count > 0) { Say("Save the List first: the usages have changes not saved.", true); return; }
            string kinds = (u.OfferedTo ?? new List<string>()).Count == 0 ? "no kind yet"
                : string.Join(" and ", u.OfferedTo.Select(k => k == "Usage Zone" ? "Usage Zones" : k));
            if (!BuildUpAsk.Ask(this, "Offer " + u.Name + " to the Library?",
                "Every project will be offered it on " + kinds + ". This project keeps it as it is; nothing in a drawing moves.",
                "Offer to the Library", "Not Now")) return;
            try
            {
                var lib = u.Copy();
                lib.Origin = "library";
                lib.Hidden = false;
                if (u.Origin == "project")
                {
                    Db.AddLibraryUsage(lib);
                    Db.RemoveProjectUsage(u.Id);
                }
                else
                {
                    Db.SaveLibraryUsage(lib);
                    Db.ResetProjectUsage(u.Id);
                }
            }
            catch (Exception ex)
            {
                Fault.Note("EditListsWindow — Offer to the Library", ex);
                Say("Not offered: " + ex.Message, true);
                return;
            }
            Saved = true;
            string id = u.Id;
            UsLoad();
            _usSel = id;
            Build();
            Say(u.Name + " is in the library's lists now: every project is offered it. Nothing in a drawing moved.", false);
        }

        /// <summary>
        /// Opens Code Profile ▸ Site Use with this usage's tiles lit, once this
        /// window has closed. If the close is refused (unsaved changes kept),
        /// the opening is dropped.
        /// </summary>
        void ChangeInProfile(Usage u, List<string> keys)
        {
            var name = u.Name;
            _after = () =>
            {
                try { CodeProfileWindow.Open("siteuse", keys, name); }
                catch (Exception ex) { Fault.Note("EditListsWindow — Change in Code Profile", ex); }
            };
            Close();
            if (IsVisible) Dispatcher.BeginInvoke(new Action(() => { if (IsVisible) _after = null; }),
                System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// Compares two usages field by field. Offered kinds are compared as sets, ignoring case,
        /// so a reorder or a change of case is not a change. For example {A, B} against {B, C}
        /// gives "offered it to C" and "stopped offering it to A". Codes are compared after
        /// UsageCard.Norm.
        /// </summary>
        static List<string> UsDiff(Usage a, Usage b)
        {
            var d = new List<string>();
            if (!string.Equals((a.Name ?? "").Trim(), (b.Name ?? "").Trim(), StringComparison.Ordinal)) d.Add("renamed it " + b.Name);
            if (UsageCard.Norm(a.Code) != UsageCard.Norm(b.Code)) d.Add("made its code " + UsageCard.Norm(b.Code));
            if (!string.Equals(a.Colour ?? "", b.Colour ?? "", StringComparison.OrdinalIgnoreCase)) d.Add("changed its colour");
            var was = new HashSet<string>(a.OfferedTo ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
            var now = new HashSet<string>(b.OfferedTo ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
            var gained = now.Where(k => !was.Contains(k)).ToList();
            var lost = was.Where(k => !now.Contains(k)).ToList();
            Func<string, string> nice = k => k == "Usage Zone" ? "Usage Zones" : k;
            if (gained.Count > 0) d.Add("offered it to " + string.Join(", ", gained.Select(nice)));
            if (lost.Count > 0) d.Add("stopped offering it to " + string.Join(", ", lost.Select(nice)));
            if (!string.Equals(a.Words ?? "", b.Words ?? "", StringComparison.Ordinal)) d.Add("changed its words");
            return d;
        }

        /// <summary>
        /// Builds the usage change sentences. Several differences are joined with commas and a
        /// final "and": "Old: you renamed it New, changed its colour and changed its words."
        /// Removals read "You took X off the list."
        /// </summary>
        internal List<string> UsChanges()
        {
            var all = new List<string>();
            foreach (var u in _usNow)
            {
                if (_usAdded.Contains(u.Id)) { all.Add("You added " + (string.IsNullOrWhiteSpace(u.Name) ? "a new usage" : u.Name) + "."); continue; }
                var was = _usWas.FirstOrDefault(x => x.Id == u.Id);
                if (was == null) continue;
                var d = UsDiff(was, u);
                if (d.Count > 0)
                    all.Add(was.Name + ": you " + (d.Count == 1 ? d[0] : string.Join(", ", d.Take(d.Count - 1)) + " and " + d[d.Count - 1]) + ".");
            }
            foreach (var was in _usWas)
                if (!_usNow.Any(u => u.Id == was.Id)) all.Add("You took " + was.Name + " off the list.");
            return all;
        }

        /// <summary>The one reason Save stays off for the usages part, or null: the words themselves.</summary>
        string UsProblem()
        {
            if (UsChanges().Count == 0) return null;
            foreach (var u in _usNow.Where(UsChanged))
            {
                string name = (u.Name ?? "").Trim();
                if (name.Length == 0) return "A usage has no name yet.";
                if (_usNow.Any(x => x.Id != u.Id && x.Pool == u.Pool && string.Equals((x.Name ?? "").Trim(), name, StringComparison.OrdinalIgnoreCase)))
                    return name + " is in the " + UsageCard.PoolWord(u.Pool) + " list twice.";
                var cd = UsageCard.CheckCode(u.Code, u.Pool, _usNow, u.Id, u.Name);
                if (!cd.Ok) return name + "'s code: " + cd.Word + ".";
            }
            return null;
        }

        /// <summary>
        /// The idle foot line for usages, noting when no project is open and the library's lists
        /// are being edited.
        /// </summary>
        string UsFootIdle()
        {
            return _usNow.Count + (_usNow.Count == 1 ? " usage" : " usages") + " in the list. Nothing to save." + (_usJob ? "" : " The library's lists: no project is open.");
        }

        /// <summary>
        /// Writes the usage changes in order: removals, then edits, then additions, then moves. A
        /// removal with no project open removes the library usage. With a project open, a library
        /// usage is hidden in the project and a project usage is removed. Exceptions are not caught
        /// here and reach SaveBu's handler.
        /// </summary>
        void UsSave()
        {
            // The ids currently in the library, read once so each removal can tell a library usage
            // from the project's own.
            var books = new HashSet<string>(Db.LibraryUsages().Select(x => x.Id), StringComparer.Ordinal);
            foreach (var was in _usWas)
            {
                if (_usNow.Any(x => x.Id == was.Id)) continue;
                if (!_usJob) Db.RemoveLibraryUsage(was.Id);
                else if (books.Contains(was.Id)) Db.HideUsageInProject(was.Id);
                else Db.RemoveProjectUsage(was.Id);
            }
            foreach (var u in _usNow)
            {
                if (_usAdded.Contains(u.Id)) continue;
                var was = _usWas.FirstOrDefault(x => x.Id == u.Id);
                // Only saved usages with a real difference are written, after their name is
                // trimmed and their code normalised.
                if (was == null || UsDiff(was, u).Count == 0) continue;
                u.Name = (u.Name ?? "").Trim();
                u.Code = UsageCard.Norm(u.Code);
                if (_usJob) Db.SaveProjectUsage(u);
                else Db.SaveLibraryUsage(u);
            }
            foreach (var u in _usNow.Where(x => _usAdded.Contains(x.Id)).ToList())
            {
                u.Name = (u.Name ?? "").Trim();
                u.Code = UsageCard.Norm(u.Code);
                if (_usJob) Db.AddProjectUsage(u);
                else Db.AddLibraryUsage(u);
            }
            // Moves are written only with a project open. They are appended to the stored moves,
            // and `_after` is chained so that any earlier action still runs before the move
            // command is queued on the active document after the window closes.
            if (_usMoves.Count > 0 && _usJob)
            {
                var moves = Core.SiteUse.UsageMoves.Read();
                foreach (var m in _usMoves) moves = Core.SiteUse.UsageMoves.Add(moves, m);
                Core.SiteUse.UsageMoves.Save(moves);
                _usMoves.Clear();
                var prev = _after;
                _after = () =>
                {
                    if (prev != null) prev();
                    Drawing.SiteUse.UsageMoveCommand.Queue(AcApp.DocumentManager.MdiActiveDocument);
                };
            }
            // Cleared whether or not the moves were written, so moves chosen with no project open
            // are dropped.
            _usMoves.Clear();
        }

        // ─────────────────────────────────────────────────────────────────
        // THE WINDOW — the subject strip on top, the list left, the selected
        // entry's card right, the foot line along the bottom. Only what has
        // changed is written, and Save leaves the window open.
        // ─────────────────────────────────────────────────────────────────

        public const string SubjectBuildUp = "buildup";
        /// <summary>The book the window opens at (<see cref="SubjectBuildUp"/>, <see cref="SubjectMaterials"/>, <see cref="SubjCats"/>, <see cref="SubjPaints"/> or <see cref="SubjUsages"/>); moved by the strip within the window.</summary>
        public const string SubjMaterials = "buildup";
        /// <summary>
        /// Id of the selected usage. The constructor seeds it with the usageId asked about.
        /// </summary>
        string _usSel;

        /// <summary>True once the user has saved a change.</summary>
        public bool Saved { get; private set; }

        /// <summary>The subject the window is showing now.</summary>
        public string Subject { get { return _subject; } }

        /// <summary>
        /// The subject shown now. The pills change it; only the constructor picks it from the
        /// outside.
        /// </summary>
        string _subject = "buildup";
        /// <summary>
        /// `_was` is the build-up materials as loaded and `_now` is their edited copy, matched by
        /// Id. `_added` holds ids added since the last load.
        /// </summary>
        List<BuildUpMaterial> _was = new List<BuildUpMaterial>();
        List<BuildUpMaterial> _now = new List<BuildUpMaterial>();
        readonly HashSet<string> _added = new HashSet<string>(StringComparer.Ordinal);
        string _selId;
        /// <summary>
        /// Set for the length of Build. Every control callback checks it, so events raised while
        /// controls are created or filled do not write into the lists.
        /// </summary>
        bool _building;

        /// <summary>Edit Lists, opened at the Build-Up Materials list.</summary>
        public EditListsWindow() : this(SubjectBuildUp) { }

        /// <summary>Edit Lists, opened at the named book (<see cref="SubjectBuildUp"/> or <see cref="SubjectMaterials"/>).</summary>
        public EditListsWindow(string subject) : this(subject, null) { }

        /// <summary>
        /// The window, at a book (the Allocation box's ✎ lands at the Usages
        /// list and selects its usage) — true after a save, readable off
        /// <see cref="Saved"/> once ShowDialog returns.
        /// </summary>
        public EditListsWindow(string subject, string usageId)
        {
            // A subject this window does not carry falls back to Build-Up Materials.
            _subject = subject == SubjUsages ? SubjUsages : subject == SubjectMaterials ? SubjectMaterials
                : subject == SubjCats ? SubjCats : subject == SubjPaints ? SubjPaints : SubjectBuildUp;
            _usSel = usageId;
            InitializeComponent();
            Hn.FitScreen(this);
            // Owns the window from AutoCAD's main window handle, because the WPF Owner property
            // needs a WPF window.
            try { new System.Windows.Interop.WindowInteropHelper(this).Owner = AcApp.MainWindow.Handle; } catch { }
            Load();
            UsLoad();
            LoadM();
            LoadC();
            LoadP();
            // Closing with changes not saved asks first, naming the lists changed.
            Hn.GuardClose(this, "Edit the Lists", ChangedLists, SaveAll, null);
            Build();
        }

        /// <summary>
        /// Reloads the build-up materials. A read failure gives an empty list. A selection that is
        /// still present is kept; otherwise the first material is selected.
        /// </summary>
        void Load()
        {
            // The library's list.
            try { _was = Db.GetBuildUpMaterials(); }
            catch (Exception ex) { Fault.Note("EditListsWindow — the list was not read", ex); _was = new List<BuildUpMaterial>(); }
            _now = _was.Select(m => m.Copy()).ToList();
            _added.Clear();
            if (_selId == null || !_now.Any(m => m.Id == _selId)) _selId = _now.Count > 0 ? _now[0].Id : null;
        }

        BuildUpMaterial Sel { get { return _now.FirstOrDefault(m => m.Id == _selId); } }

        // ─────────────────────────────────────────────────────────────────
        // THE PAGE. The list shows every material, bands first then
        // membranes, each in the list's own order.
        // ─────────────────────────────────────────────────────────────────

        void Build()
        {
            _building = true;
            try
            {
                SubjectStrip.Children.Clear();
                bool uses = _subject == SubjUsages, mats = _subject == SubjectMaterials, cats = _subject == SubjCats, pts = _subject == SubjPaints, bu = !uses && !mats && !cats && !pts;
                // Usages first: it is what the ✎ in Usage Allocation opens.
                var uTab = Hn.Pill(this, "Usages", uses, () => { if (_subject != SubjUsages) { _subject = SubjUsages; Search.Text = ""; Build(); } });
                uTab.ToolTip = "What a place, a plant or a piece is for: its name, code, colour and the kinds it is offered to.";
                SubjectStrip.Children.Add(uTab);
                var tab = Hn.Pill(this, "Build-Up Materials", bu, () => { if (_subject != SubjectBuildUp) { _subject = SubjectBuildUp; Search.Text = ""; Build(); } });
                tab.ToolTip = "The materials a build-up's layers are made of.";
                SubjectStrip.Children.Add(tab);
                var mTab = Hn.Pill(this, "Hardscape Materials", mats, () => { if (_subject != SubjectMaterials) { _subject = SubjectMaterials; Search.Text = ""; Build(); } });
                mTab.ToolTip = "The materials a Hardscape item's card picks its Material from, each drawn as one of the drawn materials.";
                mTab.Margin = new Thickness(4, 0, 0, 0);
                SubjectStrip.Children.Add(mTab);
                // THE DRAWING CATEGORIES: what a drawing is, and the colour its tabs wear.
                var cTab = Hn.Pill(this, "Drawing Categories", cats, () => { if (_subject != SubjCats) { _subject = SubjCats; Search.Text = ""; Build(); } });
                cTab.ToolTip = "What a drawing is (Softscape, Hardscape…) and the colour its AutoCAD tab, its Drawings row and its Sheets band wear (Coloured Tabs).";
                cTab.Margin = new Thickness(4, 0, 0, 0);
                SubjectStrip.Children.Add(cTab);
                var wTab = Hn.Pill(this, "Paint Colours", pts, () => { if (_subject != SubjPaints) { _subject = SubjPaints; Search.Text = ""; Build(); } });
                wTab.ToolTip = "The colours a wall's face with no cladding is painted; the Parts window picks from here.";
                wTab.Margin = new Thickness(4, 0, 0, 0);
                SubjectStrip.Children.Add(wTab);
                // Band and membrane get their own add buttons; usages add one usage.
                AddBandBtn.Visibility = uses ? Visibility.Collapsed : Visibility.Visible;
                AddLineBtn.Visibility = bu ? Visibility.Visible : Visibility.Collapsed;
                AddUsageBtn.Visibility = uses ? Visibility.Visible : Visibility.Collapsed;
                // This tooltip covers build-up and Hardscape materials; the category and paint
                // branches below overwrite it.
                AddBandBtn.ToolTip = bu ? "A band: its section hatch, its usual thickness, its words"
                    : "A Hardscape material: its name and what it is drawn as";
                SearchHint.Text = uses ? "Find a usage" : cats ? "Find a category" : pts ? "Find a colour" : "Find a material";
                AddBandBtn.Content = cats ? "＋ Add a Category" : pts ? "＋ Add a Colour" : "＋ Add a Material";
                if (cats)
                {
                    AddBandBtn.ToolTip = "A drawing category: its name, its code, its colour, its words";
                    FillListC();
                    BuildCardC();
                    FootC();
                    return;
                }
                else if (pts)
                {
                    AddBandBtn.ToolTip = "A paint colour: its name and its swatch";
                    FillListP();
                    BuildCardP();
                    FootP();
                    return;
                }
                else if (mats)
                {
                    FillListM();
                    BuildCardM();
                    FootM();
                    return;
                }
                else if (uses)
                {
                    UsFillList();
                    UsBuildCard();
                }
                else
                {
                    FillList();
                    BuildCard();
                }
                Foot();
            }
            finally { _building = false; }
        }

        /// <summary>
        /// Redraws the build-up list in two sections, bands then membranes, each filtered by a
        /// case-insensitive substring of the name. Both headers always appear, even with a count of
        /// 0. IsMembrane alone decides which section a material falls in.
        /// </summary>
        void FillList()
        {
            ListHost.Children.Clear();
            string q = (Search.Text ?? "").Trim();
            SearchHint.Visibility = q.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            int shown = 0;
            // Bands, then membranes, each in the list's own order.
            foreach (string kind in new[] { "band", "membrane" })
            {
                var rows = _now.Where(m => (m.IsMembrane ? "membrane" : "band") == kind
                    && (q.Length == 0 || (m.Name ?? "").IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0)).ToList();
                ListHost.Children.Add(new Border
                {
                    Background = Hn.Br(this, "HnKeyCell"),
                    Padding = new Thickness(8, 3, 8, 3),
                    Child = new TextBlock
                    {
                        Text = (kind == "band" ? "Bands" : "Membranes") + "  ·  " + rows.Count,
                        FontSize = 10.5, FontWeight = FontWeights.SemiBold, Foreground = Hn.Br(this, "HnInk3")
                    }
                });
                foreach (var m in rows)
                {
                    ListHost.Children.Add(ListRow(m));
                    shown++;
                }
            }
            if (_now.Count == 0) ListHost.Children.Add(Hn.Hint(this, "The list is empty. ＋ Add a Material starts it; a build-up's layers are picked from here."));
        }

        /// <summary>
        /// True for a material added in this session, or for one where Diff finds a change against
        /// its saved copy.
        /// </summary>
        bool Changed(BuildUpMaterial m)
        {
            if (_added.Contains(m.Id)) return true;
            var was = _was.FirstOrDefault(x => x.Id == m.Id);
            return was == null || Diff(was, m).Count > 0;
        }

        /// <summary>
        /// One build-up row: a chip docked left, then the water tick and the thickness docked
        /// right, in that order, so the tick sits outermost. A band's chip shows
        /// BuildUpWindow.HatchInk of its pattern. A membrane's shows a dashed pale line. A band
        /// with no usual thickness shows nothing in that place.
        /// </summary>
        UIElement ListRow(BuildUpMaterial m)
        {
            bool sel = m.Id == _selId;
            bool changed = Changed(m);

            var row = new DockPanel { Margin = new Thickness(6, 3, 6, 3) };
            var thumb = BuildUpWindow.HatchInk(m.IsMembrane ? null : m.Pattern, m.Angle, 30, 14, 6);
            // A membrane shows its line; a band its hatch.
            var chip = new Canvas { Width = 30, Height = 14, Margin = new Thickness(0, 0, 6, 0) };
            chip.Children.Add(new Rectangle { Width = 30, Height = 14, Fill = new SolidColorBrush(Color.FromRgb(37, 39, 39)) });
            if (m.IsMembrane)
                chip.Children.Add(new System.Windows.Shapes.Line
                {
                    X1 = 1, X2 = 29, Y1 = 7, Y2 = 7, Stroke = new SolidColorBrush(Color.FromRgb(232, 226, 200)), StrokeThickness = 2,
                    StrokeDashArray = new DoubleCollection { 2.5, 1.2 }
                });
            else if (thumb != null) chip.Children.Add(thumb);
            DockPanel.SetDock(chip, Dock.Left);
            row.Children.Add(chip);
            var thickness = new TextBlock
            {
                Text = m.IsMembrane ? "a line" : m.UsualMm > 0 ? MadeUnits.Said(m.UsualMm) : "",
                FontSize = 10.5, Foreground = Hn.Br(this, "HnInk3"), VerticalAlignment = VerticalAlignment.Center,
                FontFamily = new FontFamily("Consolas")
            };
            var lets = new TextBlock
            {
                Text = m.LetsWater ? "✓" : "", Width = 14, Margin = new Thickness(4, 0, 0, 0),
                FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = Hn.Br(this, "HnInk2"),
                VerticalAlignment = VerticalAlignment.Center, TextAlignment = TextAlignment.Right,
                ToolTip = m.LetsWater ? "Lets Water Through" : null
            };
            DockPanel.SetDock(lets, Dock.Right);
            row.Children.Add(lets);
            DockPanel.SetDock(thickness, Dock.Right);
            row.Children.Add(thickness);
            row.Children.Add(new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(m.Name) ? "(no name yet)" : m.Name, FontSize = 11.5,
                VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis,
                Foreground = changed ? Hn.Br(this, "HnAmber") : sel ? Hn.Br(this, "HnSelInk") : Hn.Br(this, "HnInk")
            });

            var b = new Border { Child = row };
            b.Background = sel ? Hn.Br(this, "HnSel") : System.Windows.Media.Brushes.Transparent;
            b.Cursor = System.Windows.Input.Cursors.Hand;
            b.BorderBrush = Hn.Br(this, "HnRowLine"); b.BorderThickness = new Thickness(0, 0, 0, 1);
            b.MouseLeftButtonUp += (s, e) => { _selId = m.Id; Build(); };
            return b;
        }

        // ─────────────────────────────────────────────────────────────────
        // THE CARD — name, kind, then a band's section hatch and usual
        // thickness or a membrane's linetype and width, whether water passes
        // through the layer, what the section label says, and Remove.
        // ─────────────────────────────────────────────────────────────────

        void BuildCard()
        {
            CardHost.Children.Clear();
            var m = Sel;
            if (m == null)
            {
                CardHost.Children.Add(Hn.Group(this, "Build-Up Materials", null, null,
                    Hn.Hint(this, "Pick an entry on the left, or add one. A build-up's layers are picked from this list in the Build-Up window.")));
                CardHost.Children.Add(WhatItIs());
                return;
            }
            var fields = Hn.Table(this, 120);

            var name = Hn.Box(this, m.Name ?? "", s => { if (_building) return; m.Name = s; FillList(); Foot(); });
            name.ToolTip = "Its name, as a layer row and a section label show it";
            Hn.RowCell(this, fields, "Name", name);

            var kind = Hn.Seg(this, new[] { "Band", "Membrane" }, m.IsMembrane ? 1 : 0, i =>
            {
                // Switching to membrane fills in DASHED and 0.35 mm only when the material has no
                // linetype or width of its own. Switching back to band keeps both values.
                m.Kind = i == 1 ? "membrane" : "band";
                // A membrane gets a line: dashed, 0.35 mm on paper unless it has its own.
                if (m.IsMembrane && string.IsNullOrEmpty(m.Linetype)) m.Linetype = "DASHED";
                if (m.IsMembrane && m.PaperMm <= 0) { m.PaperMm = 0.35; }
                Build();
            });
            kind.Margin = new Thickness(0);
            kind.Width = 200; kind.HorizontalAlignment = HorizontalAlignment.Left;
            Hn.RowCell(this, fields, "Kind", kind);

            if (!m.IsMembrane)
            {
                var hatchRow = new StackPanel { Orientation = Orientation.Horizontal };
                var sw = new Canvas { Width = 34, Height = 16 };
                sw.Children.Add(new Rectangle { Width = 34, Height = 16, Fill = new SolidColorBrush(Color.FromRgb(37, 39, 39)) });
                var p = BuildUpWindow.HatchInk(m.Pattern, m.Angle, 34, 16, 6);
                if (p != null) sw.Children.Add(p);
                sw.Children.Add(new Rectangle
                {
                    Width = 34, Height = 16, Stroke = new SolidColorBrush(Color.FromRgb(142, 145, 140)), StrokeThickness = 0.8
                });
                hatchRow.Children.Add(sw);
                hatchRow.Children.Add(new TextBlock
                {
                    Text = string.IsNullOrEmpty(m.Pattern) ? "none" : HatchPickWindow.HatchWords(m.Pattern, m.Scale, m.Angle),
                    FontFamily = new FontFamily("Consolas"), Margin = new Thickness(6, 0, 6, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    Foreground = string.IsNullOrEmpty(m.Pattern) ? Hn.Br(this, "HnAmber") : Hn.Br(this, "HnInk")
                });
                hatchRow.Children.Add(Hn.BtnSmall(this, "Pick a Hatch…", () => PickHatch(m)));
                Hn.RowCell(this, fields, "Section Hatch", hatchRow);

                // An empty box clears the usual thickness to 0, which the list shows as blank. A
                // value MadeUnits.Parse accepts, and that is not negative, is stored. Anything
                // else leaves the old value and explains on the foot line.
                var thick = Hn.Box(this, m.UsualMm > 0 ? MadeUnits.Box(m.UsualMm) : "", s =>
                {
                    if (_building) return;
                    if ((s ?? "").Trim().Length == 0) { m.UsualMm = 0; FillList(); Foot(); return; }
                    double v;
                    if (MadeUnits.Parse(s, out v) && v >= 0) { m.UsualMm = v; FillList(); Foot(); return; }
                    Say("A thickness is a size in " + MadeUnits.Word() + " — " + s + " is not.", true);
                });
                thick.Width = 64; thick.HorizontalAlignment = HorizontalAlignment.Left;
                var thickRow = new StackPanel { Orientation = Orientation.Horizontal };
                thickRow.Children.Add(thick);
                thickRow.Children.Add(new TextBlock { Text = MadeUnits.Word() + " · what a new layer of it starts at", Margin = new Thickness(6, 0, 0, 0),
                    Foreground = Hn.Br(this, "HnInk3"), VerticalAlignment = VerticalAlignment.Center });
                Hn.RowCell(this, fields, "Usual Thickness", thickRow);
            }
            else
            {
                // THE MEMBRANE'S LINE: a linetype from the list and its width in mm on paper.
                var ltype = new ComboBox
                {
                    FontSize = 11.5, Height = 20, Width = 140, HorizontalAlignment = HorizontalAlignment.Left
                };
                foreach (string t in BuildUpWindow.Linetypes) ltype.Items.Add(t);
                // A linetype the list does not carry is kept, at the top.
                string cur = string.IsNullOrEmpty(m.Linetype) ? "DASHED" : m.Linetype;
                if (!BuildUpWindow.Linetypes.Contains(cur, StringComparer.OrdinalIgnoreCase)) ltype.Items.Insert(0, cur);
                ltype.SelectedItem = ltype.Items.Cast<object>().FirstOrDefault(x => string.Equals(x as string, cur, StringComparison.OrdinalIgnoreCase));
                ltype.SelectionChanged += (s, e) => { if (_building) return; m.Linetype = ltype.SelectedItem as string; FillList(); Foot(); };
                Hn.RowCell(this, fields, "Linetype", ltype);
                // The width is parsed with the invariant culture and must be above 0 and at most
                // 5. "0.5" is accepted, while "0,5" and "6" are refused and the stored width
                // stays.
                var paper = Hn.Box(this, BuildUps.PaperMm(m.PaperMm > 0 ? m.PaperMm : 0.35), s =>
                {
                    if (_building) return;
                    double v;
                    if (double.TryParse((s ?? "").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v) && v > 0 && v <= 5) { m.PaperMm = v; Foot(); return; }
                    Say("A line's width is millimetres on paper, more than 0 and at most 5.", true);
                });
                paper.Width = 64; paper.HorizontalAlignment = HorizontalAlignment.Left;
                var paperRow = new StackPanel { Orientation = Orientation.Horizontal };
                paperRow.Children.Add(paper);
                paperRow.Children.Add(new TextBlock { Text = "mm on paper", Margin = new Thickness(6, 0, 0, 0),
                    Foreground = Hn.Br(this, "HnInk3"), VerticalAlignment = VerticalAlignment.Center });
                Hn.RowCell(this, fields, "Width", paperRow);
            }

            var wet = new StackPanel();
            var cb = new CheckBox
            {
                IsChecked = m.LetsWater, Content = "Water Passes Through This Layer", FontSize = 11.5,
                Foreground = Hn.Br(this, "HnInk"), VerticalAlignment = VerticalAlignment.Center
            };
            cb.Click += (s, e) => { if (_building) return; m.LetsWater = cb.IsChecked == true; FillList(); BuildCard(); Foot(); };
            wet.Children.Add(cb);
            var weth = Hn.Hint(this, "A surface counts as permeable only when every layer of its build-up lets water through; one layer without the tick seals it.");
            weth.Margin = new Thickness(0, 2, 0, 0);
            wet.Children.Add(weth);
            Hn.RowCell(this, fields, "Lets Water Through", wet);

            var words = Hn.Box(this, m.Words ?? "", s => { if (_building) return; m.Words = s; Foot(); });
            words.ToolTip = "What a section label says, e.g. \"150 compacted Type 1 sub-base to 95% MDD\"";
            Hn.RowCell(this, fields, "Words", words);

            var remove = Hn.BtnSmall(this, "✕ Remove…", () => RemoveIt(m)); remove.Margin = new Thickness(8, 0, 0, 0);
            CardHost.Children.Add(Hn.Group(this, string.IsNullOrWhiteSpace(m.Name) ? "A New Material" : m.Name,
                m.IsMembrane ? "a membrane" : "a band", Changed(m) ? "amber" : null, fields, false, false, null, remove));
            CardHost.Children.Add(WhatItIs());
        }

        UIElement WhatItIs()
        {
            return Hn.Group(this, "What It Is", null, null, Hn.Hint(this,
                "A word in the library with its look, like a finish: not placed, not tagged, no variants, no code, and counted in nothing. A layer that picks it takes a copy of its look, so a change here never moves a project's layers — the next layer that picks it takes the new look."));
        }

        /// <summary>Pick the section hatch; the saved one is offered as where it came from.</summary>
        void PickHatch(BuildUpMaterial m)
        {
            var gone = _was.FirstOrDefault(x => x.Id == m.Id);
            AllocatedHatch current = string.IsNullOrEmpty(m.Pattern) ? null :
                new AllocatedHatch { Slot = 2, Pattern = m.Pattern, Scale = m.Scale, Angle = m.Angle };
            AllocatedHatch from = gone == null || string.IsNullOrEmpty(gone.Pattern) ? null :
                new AllocatedHatch { Slot = 2, Pattern = gone.Pattern, Scale = gone.Scale, Angle = gone.Angle };
            HatchPickWindow dlg;
            try
            {
                dlg = new HatchPickWindow("Section", m.Name, "Pick " + (m.Name ?? "this material") + "'s usual section hatch.", m.Pattern)
                    .ForCardSlot(current, from);
                dlg.Title = "Pick a Hatch  ·  " + m.Name + ", Section";
                dlg.Owner = this;
            }
            catch (Exception ex)
            {
                Fault.Note("EditListsWindow — Pick a Hatch did not open", ex);
                Say("Pick a Hatch did not open: " + ex.Message, true);
                return;
            }
            if (dlg.ShowDialog() != true) return;
            if (dlg.Cleared) m.Pattern = null;
            else if (dlg.Chosen != null && !string.IsNullOrEmpty(dlg.Chosen.HatchPattern))
            {
                m.Pattern = dlg.Chosen.HatchPattern;
                m.Scale = dlg.PickScale > 0 ? dlg.PickScale : 1.0;
                m.Angle = dlg.PickAngle;
            }
            Build();
        }

        /// <summary>
        /// The shared add button, routed by subject. Anything not caught by the three tests adds a
        /// band. Usages have their own button.
        /// </summary>
        void AddBand_Click(object sender, RoutedEventArgs e)
        {
            if (_subject == SubjPaints) { AddNewP(); return; }
            if (_subject == SubjCats) { AddNewC(); return; }
            if (_subject == SubjectMaterials) { AddNewM(); return; }
            AddNew(false);
        }
        void AddLine_Click(object sender, RoutedEventArgs e) { AddNew(true); }

        /// <summary>
        /// Adds a blank band or membrane with a fresh id, marks it as added and selects it. The
        /// search is cleared so the nameless row can be seen.
        /// </summary>
        void AddNew(bool membrane)
        {
            var m = new BuildUpMaterial
            {
                Id = Guid.NewGuid().ToString("N"), Name = "",
                Kind = membrane ? "membrane" : "band",
                // A new membrane starts dashed, 0.35 mm on paper; a band needs neither.
                Linetype = membrane ? "DASHED" : null,
                PaperMm = membrane ? 0.35 : 0
            };
            _now.Add(m);
            _added.Add(m.Id);
            _selId = m.Id;
            Search.Text = "";
            Build();
            Say("Name it, then Save the List.", true);
        }

        /// <summary>
        /// Takes a material off the list. An unsaved addition just leaves; an
        /// existing one says first how many of this project's layers use it.
        /// </summary>
        void RemoveIt(BuildUpMaterial m)
        {
            if (_added.Contains(m.Id))
            {
                _now.Remove(m); _added.Remove(m.Id);
                _selId = null;
                // PickFirstAndBuild picks the first material, or none, and rebuilds. It does not read the
                // database again.
                PickFirstAndBuild();
                return;
            }
            int uses = 0;
            try
            {
                uses = Db.BuildUpMaterialUses(_was.FirstOrDefault(x => x.Id == m.Id) ?? m);
            }
            catch (Exception ex) { Fault.Note("EditListsWindow — the uses were not counted", ex); }
            string ask = "Take " + m.Name + " off the list? " + (uses == 0 ? "No layer in this project uses it."
                : uses + (uses == 1 ? " layer" : " layers") + " in this project use it. They keep its name and look (a project's layers are its own) and Project Health names them as not in the list.")
                + " Nothing is kept until you Save the List.";
            if (!BuildUpAsk.Ask(this, "Remove " + m.Name + "?", ask, "Remove " + m.Name, "Keep It")) return;
            _now.Remove(m); _selId = null;
            PickFirstAndBuild();
        }

        /// <summary>
        /// Picks the first material when nothing is selected, then rebuilds. Used after a removal.
        /// </summary>
        void PickFirstAndBuild()
        {
            if (_selId == null && _now.Count > 0) _selId = _now[0].Id;
            Build();
        }

        /// <summary>What one card changed, named for the window's line.</summary>
        static List<string> Diff(BuildUpMaterial a, BuildUpMaterial b)
        {
            var d = new List<string>();
            if (!string.Equals(a.Name ?? "", b.Name ?? "", StringComparison.Ordinal))
                d.Add("renamed it " + b.Name);
            if (a.IsMembrane != b.IsMembrane) d.Add(b.IsMembrane ? "made it a membrane" : "made it a band");
            if (!string.Equals(a.Pattern ?? "", b.Pattern ?? "", StringComparison.OrdinalIgnoreCase)
                || Math.Abs(a.Scale - b.Scale) > 1e-9 || Math.Abs(a.Angle - b.Angle) > 1e-9)
                d.Add("changed its section hatch");
            if (Math.Abs(a.UsualMm - b.UsualMm) > 1e-9)
                d.Add("changed its usual thickness");
            if (!string.Equals(a.Linetype ?? "", b.Linetype ?? "", StringComparison.OrdinalIgnoreCase)
                || Math.Abs(a.PaperMm - b.PaperMm) > 1e-9)
                d.Add("changed its line");
            if (!string.Equals(a.Words ?? "", b.Words ?? "", StringComparison.Ordinal)) d.Add("changed its words");
            if (a.LetsWater != b.LetsWater)
                d.Add(b.LetsWater ? "ticked Lets Water Through" : "took off Lets Water Through");
            return d;
        }

        /// <summary>What would be written on Save: the build-up list's part, then the usages'.</summary>
        internal List<string> Changes()
        {
            return MatChanges().Concat(UsChanges()).ToList();
        }

        /// <summary>What the build-up list would write on Save.</summary>
        internal List<string> MatChanges()
        {
            // Builds the build-up change sentences. Several differences are joined with commas and
            // a final "and". Removals are saved ids no longer in `_now`.
            var all = new List<string>();
            foreach (var m in _now)
            {
                if (_added.Contains(m.Id)) { all.Add("You added " + (string.IsNullOrWhiteSpace(m.Name) ? "a new entry" : m.Name) + "."); continue; }
                var was = _was.FirstOrDefault(x => x.Id == m.Id);
                if (was == null) continue;
                var d = Diff(was, m);
                if (d.Count > 0)
                    all.Add(was.Name + ": you " + (d.Count == 1 ? d[0] : string.Join(", ", d.Take(d.Count - 1)) + " and " + d[d.Count - 1]) + ".");
            }
            foreach (var was in _was)
                if (!_now.Any(x => x.Id == was.Id)) all.Add("You removed " + was.Name + ".");
            return all;
        }

        /// <summary>The one reason Save is off, or null: the materials' first, then the usages'.</summary>
        string Problem() { return MatProblem() ?? UsProblem(); }

        /// <summary>The one reason the materials part of Save is off, or null.</summary>
        string MatProblem()
        {
            if (MatChanges().Count == 0) return null;
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var m in _now)
            {
                string t = (m.Name ?? "").Trim();
                if (t.Length == 0) return "An entry has no name yet.";
                if (!seen.Add(t)) return t + " is in the list twice.";
            }
            return null;
        }

        /// <summary>
        /// Puts a message on the foot line, with an amber or ok dot — never a
        /// message box.
        /// </summary>
        void Say(string s, bool bad)
        {
            FootLine.Text = s ?? "";
            FootLine.ToolTip = FootLine.Text;
            StateDot.Fill = Hn.Br(this, bad ? "HnAmber" : "HnOk");
        }

        /// <summary>
        /// Refreshes Save and the foot line for build-up materials and usages together. The closing
        /// note depends on which side has changes: usages only, materials only, or both. With no
        /// change, the idle line follows the subject shown.
        /// </summary>
        void Foot()
        {
            var changes = Changes();
            string prob = Problem();
            SaveBtn.IsEnabled = changes.Count > 0 && prob == null;
            bool bookChanges = UsChanges().Count > 0, bandChanges = MatChanges().Count > 0;
            string note = bookChanges && !bandChanges ? " Nothing in a drawing moves."
                : bandChanges && !bookChanges ? " No project's layers change."
                : " Nothing in a drawing moves; no project's layers change.";
            SaveBtn.ToolTip = prob ?? (changes.Count == 0 ? "Nothing changed yet" : "Writes the list." + note);
            ToolTipService.SetShowOnDisabled(SaveBtn, true);
            if (changes.Count > 0)
                Say("Not saved yet. " + string.Join(" ", changes) + (prob != null ? " " + prob : "") + note, true);
            else if (_subject == SubjUsages) Say(UsFootIdle(), false);
            else Say(_now.Count + (_now.Count == 1 ? " material" : " materials") + " in the list. Nothing to save.", false);
        }

        /// <summary>
        /// Refills only the list for the current subject. It returns while ListHost is still null,
        /// since InitializeComponent can raise this before the controls exist, and during Build.
        /// </summary>
        void Search_Changed(object sender, TextChangedEventArgs e)
        {
            if (ListHost == null || _building) return;
            if (_subject == SubjUsages) UsFillList(); else if (_subject == SubjPaints) FillListP(); else if (_subject == SubjectMaterials) FillListM(); else if (_subject == SubjCats) FillListC(); else FillList();
        }

        /// <summary>Which of the window's lists have changes not saved, by name.</summary>
        internal List<string> ChangedLists()
        {
            var d = new List<string>();
            if (UsChanges().Count > 0) d.Add("Usages");
            if (MatChanges().Count > 0) d.Add("Build-Up Materials");
            if (ChangesM().Count > 0) d.Add("Hardscape Materials");
            if (ChangesC().Count > 0) d.Add("Drawing Categories");
            if (ChangesP().Count > 0) d.Add("Paint Colours");
            return d;
        }

        /// <summary>Saves every list of the window that has changes; true when nothing is left unsaved.</summary>
        bool SaveAll()
        {
            if (ChangesP().Count > 0) SaveP();
            if (ChangesM().Count > 0) SaveM();
            if (ChangesC().Count > 0) SaveC();
            if (Changes().Count > 0) SaveBu();
            return ChangedLists().Count == 0;
        }

        /// <summary>
        /// Saves only the list shown. Usages and build-up materials both go through SaveBu, which
        /// writes both.
        /// </summary>
        void Save_Click(object sender, RoutedEventArgs e)
        {
            if (_subject == SubjPaints) SaveP();
            else if (_subject == SubjectMaterials) SaveM();
            else if (_subject == SubjCats) SaveC();
            else SaveBu();
        }

        /// <summary>Writes the build-up list and the usages, every change and no other.</summary>
        void SaveBu()
        {
            var changes = Changes();
            string prob = Problem();
            if (changes.Count == 0) return;
            if (prob != null) { Say(prob, true); return; }
            // Captured before writing, so the final message can say whether usages were saved,
            // after UsLoad has reset them.
            bool uses = UsChanges().Count > 0;
            try
            {
                foreach (var was in _was)
                    if (!_now.Any(x => x.Id == was.Id)) Db.RemoveBuildUpMaterial(was.Id);
                foreach (var m in _now)
                    if (!_added.Contains(m.Id) && _was.Any(x => x.Id == m.Id && Diff(x, m).Count > 0)) Db.SaveBuildUpMaterial(m);
                foreach (var m in _now)
                    if (_added.Contains(m.Id)) Db.AddBuildUpMaterial(m);
                if (uses) UsSave();
            }
            catch (Exception ex)
            {
                Fault.Note("EditListsWindow — the list was not saved whole", ex);
                Say("Not all saved: " + ex.Message, true);
                Load();
                UsLoad();
                Build();
                return;
            }
            // Save leaves the window open.
            Saved = true;
            Load();
            UsLoad();
            Build();
            Say("Saved. " + string.Join(" ", changes) + (uses ? " Nothing in a drawing moved: what wears a usage keeps its id." : " No project's layers changed."), false);
        }

        /// <summary>
        /// Hn.CloseQuietly is called instead of Close, so the closing path differs from the one
        /// ChangeInProfile takes.
        /// </summary>
        void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Hn.CloseQuietly(this);
        }
    }
}
