/*
 * Edits a working copy of a presentation palette, which holds leaf and flower colour words mapped
 * to hex strings, a finish table and per-category defaults, and saves it back. The constructor
 * keeps the saved palette in _src and clones it into _working. Every edit touches only _working,
 * and every change count, amber marker and close-guard name comes from comparing the two. Clicking
 * a shelf tab or a row sets the picked word or category and calls Paint, which rebuilds both
 * panels from that state, while a typed or picked colour goes through SetWord, which repaints in
 * place. Save writes _working, clones it back into _src, then hands the saved palette to the Saved
 * callback so the drawing can redraw.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Presentation;

namespace LandscapeSuite.UI
{
    public partial class PresentationPaletteWindow : Window
    {
        // ---- how it talks to the drawing ---------------------------
        /// <summary>Redraw what the saved colours change; returns a short note for the footer.</summary>
        public Func<PresPalette, string> Saved;

        // what is on disk, and what is on the easel
        private PresPalette _src, _working;

        // the species of the drawing — used to count who says each colour
        private readonly List<PresSpecies> _species;
        /// <summary>
        /// Count of dressed species supplied by the caller; only WillRedraw reads it, and zero or
        /// less words the footer as having nothing to redraw.
        /// </summary>
        private readonly int _dressed;
        /// <summary>
        /// Key of the hand the drawing wears, compared case-insensitively with each PresRecord.Key
        /// in PaintTiles to mark one tile; a null key becomes "" so that comparison has a string to
        /// work with.
        /// </summary>
        private readonly string _worn;

        // the tails that name each shelf in the close guard's list of changes
        private const string LeafTail = " (Leaf Colour)", FlowerTail = " (Flower Colour)", CatTail = " (Category Default)", FinishTail = " (Finish)";

        // the forms a category can default to
        private static readonly string[] PresFormWords = { "Round", "Spreading", "Columnar", "Palm", "Shrub", "Hedge", "Groundcover", "Climber", "Lawn" };

        // the two shelves a colour can be changed on: Plant Colours and Category Defaults
        private string _mode = "words";               // "words" | "def"
        private string _pickWord;                     // the word on the easel's common ground
        private string _pickWhich = "Leaf";           // "Leaf" | "Flower", for the word
        private string _pickCat;                      // the category on the easel's common ground
        private Border _bigWell;                      // the swatch beside the picker — painted without a rebuild
        private WrapPanel _tiles;                     // the hands' tiles, repainted when the colour changes
        private TextBlock _was;                       // "Was … · used by N species" — repainted when the colour changes

        /// <summary>
        /// A null palette falls back to PresPalette.Read and a null species list to an empty list,
        /// so later code can use both without null checks.
        /// </summary>
        public PresentationPaletteWindow(PresPalette palette, List<PresSpecies> species, int dressed, string wornKey)
        {
            _src = palette ?? PresPalette.Read();
            // The clone keeps _src as the untouched saved reference that every change count and
            // amber marker compares against.
            _working = _src.Clone();
            _species = species ?? new List<PresSpecies>();
            _dressed = dressed; _worn = wornKey ?? "";

            InitializeComponent();
            Hn.FitScreen(this);
            // Owning the window to the host's main window keeps it above that window; if this
            // throws, the window simply opens unowned.
            try { new System.Windows.Interop.WindowInteropHelper(this).Owner = Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow.Handle; }
            catch { /* it can stand alone */ }

            // The first key in enumeration order becomes the starting pick; an empty table leaves
            // _pickWord null and PaintWord shows its hint instead.
            foreach (string w in _working.Leaf.Keys)     { _pickWord = w; break; }
            foreach (string c in _working.Defaults.Keys) { _pickCat = c; break; }

            // Failures in the first build are noted and swallowed, so the window still appears
            // even if painting throws.
            Loaded += (a, b) =>
            {
                try { BuildModes(); Paint(); Foot(null); }
                catch (Exception ex) { Core.Fault.Note("PresentationPaletteWindow load", ex); }
            };
            // Guards the close while colours are unsaved, glowing their names red; saving from the guard
            // lets the window close once nothing is left unsaved.
            Hn.GuardClose(this, "Presentation Palette", ChangedNames, () =>
            {
                // Save_Click runs with no sender. The guard gets true only when no change remains,
                // so a failed save keeps the window open.
                Save_Click(null, null);
                return Changes() == 0;
            }, null).Glow(GlowChanged);
        }

        /// <summary>The colours that differ from what is saved, as Shelf Entry › Word — the close guard's list of names to glow red.</summary>
        internal IList<string> ChangedNames()
        {
            // Each entry is the key plus a shelf tail. For example, saved leaf Sage #8a6a3a with
            // working #8A6A3A is not listed, because values compare case-insensitively, but
            // working #8a6a3b gives "Sage (Leaf Colour)".
            List<string> o = new List<string>();
            // Without both palettes there is nothing to compare, so an empty list is returned.
            if (_working == null || _src == null) return o;
            // Only keys in the working table are walked, so a word that exists only in the saved
            // table is never listed.
            Action<Dictionary<string, string>, Dictionary<string, string>, string> one = (now, was, tail) =>
            {
                foreach (KeyValuePair<string, string> kv in now)
                {
                    string v;
                    if (!was.TryGetValue(kv.Key, out v) || !string.Equals(v, kv.Value, StringComparison.OrdinalIgnoreCase)) o.Add(kv.Key + tail);
                }
            };
            one(_working.Leaf, _src.Leaf, LeafTail);
            one(_working.Flower, _src.Flower, FlowerTail);
            one(_working.Finish, _src.Finish, FinishTail);
            // A category counts as changed when it is missing from the saved defaults or Same
            // finds any of its slots different.
            foreach (KeyValuePair<string, string[]> kv in _working.Defaults)
            {
                string[] was;
                if (!_src.Defaults.TryGetValue(kv.Key, out was) || !Same(was, kv.Value)) o.Add(kv.Key + CatTail);
            }
            return o;
        }

        /// <summary>The columns that carry a changed colour, found anywhere in the window — so the guard's list of names bites every place a colour is edited, not only the two shelves on the left.</summary>
        private IEnumerable<FrameworkElement> GlowChanged()
        {
            // Each name is turned back into the text a changed row shows: the tail is stripped and
            // " •" appended, as ListRow does. For example, "Sage (Leaf Colour)" becomes "Sage •".
            List<string> names = new List<string>();
            foreach (string n in ChangedNames())
            {
                string w = n;
                foreach (string tail in new[] {LeafTail, FlowerTail, CatTail, FinishTail})
                    if (w.EndsWith(tail, StringComparison.Ordinal)) { w = w.Substring(0, w.Length - tail.Length); break; }
                names.Add(w + " •");
            }
            return CloseGuard.FindByName(this, names);
        }

        // ---- a plain word in the footer, solid when something wants saving ----
        /// <summary>The dot turns amber when there is something to save.</summary>
        public void Say(string text, bool amber)
        {
            // The footer text is replaced, not appended, so each call fully states the current
            // status.
            FootLine.Text = text;
            // The dot takes the "HnAmber" key when amber is true and "HnOk" otherwise.
            FootDot.Fill = Hn.Br(this, amber ? "HnAmber" : "HnOk");
        }

        // ============================================================
        // the two shelves of the signpost, the easel under them, then the footer
        // ============================================================
        private void BuildModes()
        {
            // The strip is cleared first because every click rebuilds it; without the clear, tabs
            // would pile up.
            Modes.Children.Clear();
            string[][] shelves = { new[] { "words", "Plant Colours" }, new[] { "def", "Category Defaults" } };
            for (int i = 0; i < shelves.Length; i++)
            {
                string[] tab = shelves[i];
                // A tab is highlighted when its key, "words" or "def", equals _mode.
                bool on = tab[0] == _mode;
                // Only the last tab gets a right border, so neighbouring tabs share a single edge
                // line.
                Border t = new Border
                {
                    Padding = new Thickness(10, 0, 10, 0), Height = 24, Cursor = System.Windows.Input.Cursors.Hand,
                    Background = Hn.Br(this, on ? "HnSel" : "HnSunken"),
                    BorderBrush = Hn.Br(this, on ? "HnSelEdge" : "HnEdge"),
                    BorderThickness = new Thickness(1, 1, i == shelves.Length - 1 ? 1 : 0, 1),
                    Child = new TextBlock { Text = tab[1], FontSize = 11.5, VerticalAlignment = System.Windows.VerticalAlignment.Center,
                                            Foreground = Hn.Br(this, on ? "HnSelInk" : "HnInk2") }
                };
                // The click sets the mode, rebuilds the strip so the highlight moves, then
                // repaints both panels; tab is declared inside the loop, so each handler keeps its
                // own shelf.
                t.MouseLeftButtonUp += (a, b) => { _mode = tab[0]; BuildModes(); Paint(); };
                Modes.Children.Add(t);
            }
        }

        private void Paint()
        {
            // The scroll offset is saved before the clear and restored after it, so the left list
            // keeps its place on every click.
            double scroll = LeftScroll.VerticalOffset;
            LeftPanel.Children.Clear(); RightPanel.Children.Clear();
            // Any mode other than "words" paints the Category Defaults shelf.
            if (_mode == "words")
            {
                LeftPanel.Children.Add(Hn.Group(this, "Leaf — Colour Growing Season", _working.Leaf.Count.ToString(), null, WordList(_working.Leaf, "Leaf")));
                LeftPanel.Children.Add(Hn.Group(this, "Flower Colour", _working.Flower.Count.ToString(), null, WordList(_working.Flower, "Flower")));
                PaintWord();
            }
            else
            {
                StackPanel rows = new StackPanel();
                foreach (KeyValuePair<string, string[]> kv in _working.Defaults)
                {
                    string cat = kv.Key;
                    bool on = string.Equals(cat, _pickCat, StringComparison.OrdinalIgnoreCase);
                    // A changed row is drawn in amber with a trailing dot, the same test
                    // ChangedNames uses for categories.
                    string[] was; bool changed = !_src.Defaults.TryGetValue(cat, out was) || !Same(was, kv.Value);
                    // Category rows pass a null hex, so ListRow draws no well, and the right-hand
                    // text shows the three defaults joined by " · ".
                    Border row = ListRow(on, null, cat, string.Join(" · ", kv.Value), changed);
                    row.MouseLeftButtonUp += (a, b) => { _pickCat = cat; Paint(); };
                    rows.Children.Add(row);
                }
                LeftPanel.Children.Add(Hn.Group(this, "Categories", _working.Defaults.Count.ToString(), null, rows));
                PaintCategory();
            }
            LeftScroll.ScrollToVerticalOffset(scroll);
        }

        /// <summary>A list of the colour words, with the well before the name, so the eye can find one by hue.</summary>
        private UIElement WordList(Dictionary<string, string> t, string which)
        {
            StackPanel panel = new StackPanel();
            // The loop walks a snapshot list of the entries rather than the dictionary itself.
            foreach (KeyValuePair<string, string> kv in new List<KeyValuePair<string, string>>(t))
            {
                string word = kv.Key;
                // Both shelf and word must match, because the same word can appear on both the
                // Leaf and the Flower table.
                bool on = which == _pickWhich && string.Equals(word, _pickWord, StringComparison.OrdinalIgnoreCase);
                // A word missing from the saved table gets null from Saved_, which never equals a
                // colour, so such a word shows as changed here.
                Border row = ListRow(on, kv.Value, word, kv.Value, !string.Equals(Saved_(which, word), kv.Value, StringComparison.OrdinalIgnoreCase));
                row.MouseLeftButtonUp += (a, b) => { _pickWhich = which; _pickWord = word; Paint(); };
                panel.Children.Add(row);
            }
            return panel;
        }
        /// <summary>
        /// A non-null hex marks a colour row: it gets a swatch well and a Consolas right-hand text.
        /// Category rows pass null.
        /// </summary>
        private Border ListRow(bool on, string hex, string word, string right, bool changed)
        {
            DockPanel row = new DockPanel { Height = 22 };
            TextBlock rhs = new TextBlock
            {
                Text = right, FontFamily = hex != null ? new FontFamily("Consolas") : SystemFonts.MessageFontFamily,
                FontSize = 10.5, Foreground = Hn.Br(this, on ? "HnSelInk" : changed ? "HnAmber" : "HnInk3"),
                VerticalAlignment = System.Windows.VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 150
            };
            // The right text is docked before the word is added; the DockPanel's last child fills
            // the space that is left, so the word takes whatever width remains.
            DockPanel.SetDock(rhs, Dock.Right); row.Children.Add(rhs);
            if (hex != null)
            {
                Border well = new Border { Width = 28, Height = 14, Background = PresSwatch.B(hex),
                                           BorderBrush = Hn.Br(this, "HnEdge"), BorderThickness = new Thickness(1), Margin = new Thickness(0, 0, 8, 0),
                                           VerticalAlignment = System.Windows.VerticalAlignment.Center };
                DockPanel.SetDock(well, Dock.Left); row.Children.Add(well);
            }
            // The " •" suffix on changed words is what GlowChanged builds its names to match.
            row.Children.Add(new TextBlock
            {
                Text = word + (changed ? " •" : ""), FontSize = 11.5, Foreground = Hn.Br(this, on ? "HnSelInk" : changed ? "HnAmber" : "HnInk"),
                VerticalAlignment = System.Windows.VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis
            });
            return new Border { Child = row, Background = Hn.Br(this, on ? "HnSel" : "HnSunken"), BorderBrush = Hn.Br(this, "HnRowLine"),
                                BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(8, 0, 8, 0), Cursor = System.Windows.Input.Cursors.Hand };
        }

        /// <summary>
        /// Any shelf name other than "Flower" resolves to the Leaf table.
        /// </summary>
        private Dictionary<string, string> Table(PresPalette p, string which) { return which == "Flower" ? p.Flower : p.Leaf; }
        /// <summary>
        /// Returns null when the word is not on the saved shelf.
        /// </summary>
        private string Saved_(string which, string word) { string v; return Table(_src, which).TryGetValue(word, out v) ? v : null; }

        /// <summary>The easel: a word's colour, where it sits now, where it sat before, how many species say it — and every hand side by side.</summary>
        private void PaintWord()
        {
            // The right panel was already cleared by Paint, so this only adds to it.
            Dictionary<string, string> t = Table(_working, _pickWhich);
            string hex;
            // A hint replaces the easel when no word is picked or the picked word is not on the
            // picked shelf.
            if (_pickWord == null || !t.TryGetValue(_pickWord, out hex)) { RightPanel.Children.Add(Hn.Hint(this, "Click a word on the left.")); return; }

            // The locals are captured by the handlers below, so later changes to the pick fields
            // do not retarget them.
            string word = _pickWord, which = _pickWhich;
            string was = Saved_(which, word);
            // Unlike the left list, a word with no saved value counts here as unchanged, so no
            // "Was" line or Back button appears for it.
            bool changed = was != null && !string.Equals(was, hex, StringComparison.OrdinalIgnoreCase);

            StackPanel body = new StackPanel { Margin = new Thickness(8) };
            StackPanel big = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            // The well is kept in a field so SetWord can recolour it without rebuilding the easel.
            _bigWell = new Border { Width = 96, Height = 48, Background = PresSwatch.B(hex), BorderBrush = Hn.Br(this, "HnEdge"), BorderThickness = new Thickness(1) };
            big.Children.Add(_bigWell);
            StackPanel note = new StackPanel { Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center };
            StackPanel row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            TextBox box = new TextBox { Text = hex, FontFamily = new FontFamily("Consolas"), FontSize = 11, Height = 22, Width = 80,
                                        VerticalContentAlignment = System.Windows.VerticalAlignment.Center,
                                        Background = Hn.Br(this, "HnSunken"), Foreground = Hn.Br(this, changed ? "HnAmber" : "HnInk"),
                                        BorderBrush = Hn.Br(this, "HnEdge"), ToolTip = "Type the colour as #rrggbb" };
            box.TextChanged += (a, b) =>
            {
                // Input is trimmed and prefixed with '#' when needed. For example, " 8A6A3A"
                // becomes "#8A6A3A", passes IsHex and is stored as "#8a6a3a".
                string v = (box.Text ?? "").Trim(); if (!v.StartsWith("#")) v = "#" + v;
                // Bad input only rewrites the note under the swatch in amber; _working is
                // untouched until the text is valid again.
                if (!IsHex(v)) { _was.Text = "Type six hex digits, as #8a6a3a"; _was.Foreground = Hn.Br(this, "HnAmber"); return; }
                SetWord(which, word, v.ToLowerInvariant(), box);
            };
            row.Children.Add(box);
            Button pick = Hn.BtnSmall(this, "Pick a Colour…", () =>
            {
                try
                {
                    // The dialog opens on the word's current working colour, and the array is read
                    // in red, green, blue order.
                    int[] rgb = PresPalette.Rgb(Table(_working, which)[word]);
                    using (System.Windows.Forms.ColorDialog dialog = new System.Windows.Forms.ColorDialog
                        { FullOpen = true, Color = System.Drawing.Color.FromArgb(rgb[0], rgb[1], rgb[2]) })
                    {
                        // Cancelling the dialog leaves the colour as it was.
                        if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
                        // Writing the box text fires TextChanged, so a picked colour takes the
                        // same validation and SetWord path as typing. "x2" gives two lowercase hex
                        // digits per channel, for example #8a6a3a.
                        box.Text = "#" + dialog.Color.R.ToString("x2") + dialog.Color.G.ToString("x2") + dialog.Color.B.ToString("x2");
                    }
                }
                catch (Exception ex) { Core.Fault.Note("PresentationPaletteWindow pick " + word, ex); }
            });
            pick.Margin = new Thickness(8, 0, 0, 0);
            row.Children.Add(pick);
            if (changed)
            {
                // The Back button also writes the box text, so restoring the saved colour runs
                // through TextChanged and SetWord.
                Button back = Hn.BtnSmall(this, "Back to " + was, () => box.Text = was);
                back.Margin = new Thickness(6, 0, 0, 0); row.Children.Add(back);
            }
            note.Children.Add(row);
            // The species count shown under the swatch comes from SaidBy for this shelf and word.
            int said = SaidBy(which, word);
            _was = new TextBlock { FontSize = 11, Foreground = Hn.Br(this, "HnInk3"), Margin = new Thickness(0, 6, 0, 0), TextWrapping = TextWrapping.Wrap,
                   Text = (changed ? "Was " + was + " · " : "") + (said == 0 ? "No species in this drawing says it" : "Said by " + said + " species in this drawing") };
            note.Children.Add(_was);
            big.Children.Add(note);
            body.Children.Add(big);
            RightPanel.Children.Add(Hn.Group(this, word + " · a " + (which == "Flower" ? "Flower" : "Leaf") + " Colour", changed ? "changed" : "",
                                             changed ? "amber" : null, body));

            // and what each hand does with it
            StackPanel hands = new StackPanel { Margin = new Thickness(8, 8, 0, 0) };
            // The tile panel is kept in a field so SetWord can redraw the tiles without rebuilding
            // the easel.
            _tiles = new WrapPanel();
            hands.Children.Add(_tiles);
            hands.Children.Add(new TextBlock { Text = "Each hand leans the colour to its paper and greys it by its own knobs (Style Editor › Inks)",
                                               FontSize = 11, Foreground = Hn.Br(this, "HnInk3"), Margin = new Thickness(0, 0, 8, 8), TextWrapping = TextWrapping.Wrap });
            // Every PresRecord gets a tile, and the group header reports how many hands there are.
            List<PresRecord> all = PresRecord.All();
            RightPanel.Children.Add(Hn.Group(this, "How It Prints in Each Hand", all.Count + " hands", null, hands));
            PaintTiles(which, hex, all);
        }

        /// <summary>A colour typed or picked: the well and the tiles move with it, then the lists repaint for the dots — so the eye can see every word the change has reached.</summary>
        private void SetWord(string which, string word, string hex, TextBox box)
        {
            // Only the working table is written; the saved palette stays as the baseline for
            // comparison.
            Dictionary<string, string> t = Table(_working, which);
            string was;
            if (t.TryGetValue(word, out was) && string.Equals(was, hex, StringComparison.OrdinalIgnoreCase)) return; // the same colour does not repaint
            // Missing words are added and existing ones overwritten.
            t[word] = hex;
            _bigWell.Background = PresSwatch.B(hex);
            string saved = Saved_(which, word);
            // Changed follows the same rule as PaintWord: there is a saved value and it differs.
            bool changed = saved != null && !string.Equals(saved, hex, StringComparison.OrdinalIgnoreCase);
            box.Foreground = Hn.Br(this, changed ? "HnAmber" : "HnInk");
            int said = SaidBy(which, word);
            // The note is reset to normal ink because an earlier invalid entry may have turned it
            // amber.
            _was.Foreground = Hn.Br(this, "HnInk3");
            _was.Text = (changed ? "Was " + saved + " · " : "") + (said == 0 ? "No species in this drawing says it" : "Said by " + said + " species in this drawing");
            // The record list is fetched again here, not reused from PaintWord.
            PaintTiles(which, hex, PresRecord.All());
            // the dot beside the changed word, and the count of changes
            double scroll = LeftScroll.VerticalOffset;
            // Only the left panel is rebuilt. Calling Paint would clear the right panel too and
            // replace the text box being typed in.
            LeftPanel.Children.Clear();
            LeftPanel.Children.Add(Hn.Group(this, "Leaf — Colour Growing Season", _working.Leaf.Count.ToString(), null, WordList(_working.Leaf, "Leaf")));
            LeftPanel.Children.Add(Hn.Group(this, "Flower Colour", _working.Flower.Count.ToString(), null, WordList(_working.Flower, "Flower")));
            LeftScroll.ScrollToVerticalOffset(scroll);
            // For example, the footer shows "Sage → #8a6a3b" followed by the change count.
            Foot(word + " → " + hex);
        }

        /// <summary>One tile per hand — the paper, the leaf, the bloom the colour becomes, and which of the hands the drawing wears.</summary>
        private void PaintTiles(string which, string hex, List<PresRecord> hands)
        {
            // Until PaintWord has run there is no tile panel, so there is nothing to redraw.
            if (_tiles == null) return;
            _tiles.Children.Clear();
            foreach (PresRecord r in hands)
            {
                bool worn = string.Equals(r.Key, _worn, StringComparison.OrdinalIgnoreCase);
                // On the Flower shelf both circles take BloomTone. On the Leaf shelf the large
                // circle takes LeafTone with "round" and the small one LeafTone with "shrub".
                string leaf = which == "Flower" ? r.BloomTone(hex) : r.LeafTone(hex, "round");
                string bloom = which == "Flower" ? leaf : r.LeafTone(hex, "shrub");
                // The paper and line colours of the hand frame the two circles, and ClipToBounds
                // keeps the circles inside the 112 by 60 canvas.
                Canvas art = new Canvas { Width = 112, Height = 60, Background = PresSwatch.B(r.Paper), ClipToBounds = true };
                Brush edge = PresSwatch.B(r.Line);
                Ellipse big = new Ellipse { Width = 40, Height = 40, Fill = PresSwatch.B(leaf), Stroke = edge, StrokeThickness = 1 };
                Canvas.SetLeft(big, 20); Canvas.SetTop(big, 10); art.Children.Add(big);
                Ellipse small = new Ellipse { Width = 24, Height = 24, Fill = PresSwatch.B(bloom), Stroke = edge, StrokeThickness = 0.8, Opacity = 0.9 };
                Canvas.SetLeft(small, 70); Canvas.SetTop(small, 24); art.Children.Add(small);
                StackPanel tile = new StackPanel();
                tile.Children.Add(art);
                StackPanel foot = new StackPanel { Margin = new Thickness(6, 3, 6, 4) };
                // The worn hand gets " · Worn", darker ink, a selected edge and a tooltip.
                foot.Children.Add(new TextBlock { Text = r.Name + (worn ? " · Worn" : ""), FontSize = 11, Foreground = Hn.Br(this, worn ? "HnInk" : "HnInk2"),
                                                  TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 100 });
                // The text under each tile is the tone of the large circle, not the raw colour
                // typed in.
                foot.Children.Add(new TextBlock { Text = leaf, FontFamily = new FontFamily("Consolas"), FontSize = 10, Foreground = Hn.Br(this, "HnInk3") });
                tile.Children.Add(foot);
                _tiles.Children.Add(new Border { Child = tile, Width = 114, Margin = new Thickness(0, 0, 8, 8),
                                                 BorderBrush = Hn.Br(this, worn ? "HnSelEdge" : "HnEdge"), BorderThickness = new Thickness(1),
                                                 Background = Hn.Br(this, "HnSunken"),
                                                 ToolTip = worn ? "The hand the drawing wears" : null });
            }
        }

        /// <summary>How many species say this word — the count under the easel is the reason behind the colour.</summary>
        private int SaidBy(string which, string word)
        {
            // Each species counts at most once: the inner loop breaks on the first match.
            int n = 0;
            foreach (PresSpecies s in _species)
            {
                // Flower shelf words are matched against FlowerWords and all other shelves against
                // LeafWords.
                string said = which == "Flower" ? s.FlowerWords : s.LeafWords;
                // Species with no words on this shelf are skipped.
                if (string.IsNullOrEmpty(said)) continue;
                // Words are split on , ; / and |, trimmed, and compared case-insensitively. For
                // example, "Sage; silver / Sage" counts once for "sage".
                foreach (string w in said.Split(new[] { ',', ';', '/', '|' }, StringSplitOptions.RemoveEmptyEntries))
                    if (string.Equals(w.Trim(), word, StringComparison.OrdinalIgnoreCase)) { n++; break; }
            }
            return n;
        }

        /// <summary>The other shelf: a category's own form, leaf and persistence when a species leaves any of them unsaid.</summary>
        private void PaintCategory()
        {
            string[] k;
            // A hint replaces the rule when no category is picked or the picked one is missing
            // from the working defaults.
            if (_pickCat == null || !_working.Defaults.TryGetValue(_pickCat, out k)) { RightPanel.Children.Add(Hn.Hint(this, "Click a category on the left.")); return; }
            string cat = _pickCat;
            Grid rule = Hn.Table(this, 130);
            // Slots and k are indexed alike: 0 form, 1 leaf colour, 2 persistence. The leaf colour
            // list is taken from the current working Leaf keys.
            string[][] slots = { PresFormWords, new List<string>(_working.Leaf.Keys).ToArray(), new[] { "Evergreen", "Semi-Evergreen", "Deciduous" } };
            string[] head = { "Form", "Leaf Colour", "Leaf Persistence" };
            for (int i = 0; i < 3; i++)
            {
                int col = i;
                ComboBox cb = new ComboBox { Height = 22, FontSize = 11.5, MinWidth = 180, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
                foreach (string v in slots[i]) cb.Items.Add(v);
                // Selecting by value finds nothing when the stored value is not in the list.
                cb.SelectedItem = k[i];
                // A stored value missing from the list is appended and selected, so the box shows
                // it instead of staying blank.
                if (cb.SelectedIndex < 0) { cb.Items.Add(k[i]); cb.SelectedItem = k[i]; }
                // The handler is attached after the initial selection is set, so setting up the
                // box does not write to the defaults.
                cb.SelectionChanged += (a, b) =>
                {
                    if (cb.SelectedItem == null) return;
                    // The value is written straight into the working category's array; the saved
                    // array in _src is left alone.
                    _working.Defaults[cat][col] = cb.SelectedItem.ToString();
                    // Paint rebuilds the left rows, so the amber dot appears, and rebuilds this
                    // rule too.
                    Paint();
                    Foot(cat + " → " + string.Join(" · ", _working.Defaults[cat]));
                };
                Hn.RowCell(this, rule, head[i], cb);
            }
            StackPanel body = new StackPanel();
            body.Children.Add(rule);
            body.Children.Add(Hn.Hint(this, "What a card on this shelf gets when it says nothing itself."));
            RightPanel.Children.Add(Hn.Group(this, cat, "", null, body));
        }

        // ============================================================
        // save to the named palette, and the footer beside it
        // ============================================================
        private int Changes()
        {
            // Differences on the palette gives the base count, and each category whose defaults
            // differ adds one.
            int n = _working.Differences(_src);
            foreach (KeyValuePair<string, string[]> kv in _working.Defaults)
            {
                string[] was;
                if (!_src.Defaults.TryGetValue(kv.Key, out was) || !Same(was, kv.Value)) n++;
            }
            return n;
        }
        /// <summary>
        /// Compares the first three entries of both arrays case-insensitively.
        /// </summary>
        private static bool Same(string[] a, string[] b) { for (int i = 0; i < 3; i++) if (!string.Equals(a[i], b[i], StringComparison.OrdinalIgnoreCase)) return false; return true; }
        /// <summary>
        /// Builds the clause for the footer. For example, a count of 4 gives "Save redraws the 4
        /// dressed species in this drawing".
        /// </summary>
        private string WillRedraw()
        {
            if (_dressed <= 0) return "Save writes the table; nothing in this drawing is dressed yet";
            return "Save redraws the " + _dressed + " dressed species in this drawing";
        }
        /// <summary>What the footer says: the changes waiting to be saved, or how the saved colours stand.</summary>
        private void Foot(string what)
        {
            // With no changes the dot stays green. What is null only on opening; a non-null what
            // means an edit landed back on the saved values.
            int n = Changes();
            if (n == 0)
            {
                // The saved palette is compared against the shipped one. For example, 1 difference
                // reads "1 word away" and 3 reads "3 words away".
                int away = _src.Differences(PresPalette.Shipped());
                Say(what == null ? away == 0 ? "The shipped colours · nothing changed" : "The office's colours · " + away + " word" + (away == 1 ? "" : "s") + " away from the shipped ones"
                                 : what + " · back as saved", false);
                return;
            }
            // For example: "Sage → #8a6a3b · 1 change not saved · Save redraws the 4 dressed
            // species in this drawing", with the amber dot.
            Say((what == null ? "" : what + " · ") + n + " change" + (n == 1 ? "" : "s") + " not saved · " + WillRedraw(), true);
        }
        /// <summary>
        /// Accepts exactly seven characters: '#' and six hex digits in either case. "#abc" and
        /// "8a6a3a" both fail.
        /// </summary>
        private static bool IsHex(string v) { if (v == null || v.Length != 7 || v[0] != '#') return false; for (int i = 1; i < 7; i++) if (!Uri.IsHexDigit(v[i])) return false; return true; }

        /// <summary>
        /// The button handler; the close guard also calls it with null arguments.
        /// </summary>
        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // With nothing to save the disk is not touched and the dot stays green.
            if (Changes() == 0) { Say("Nothing changed — nothing to save", false); return; }
            try
            {
                // If Save throws, _src is not replaced, the changes stay waiting, and the outer
                // catch reports the failure in amber.
                _working.Save();
                // The saved state becomes the new baseline, so Changes drops to zero and the close
                // guard can let the window go.
                _src = _working.Clone();                       // nothing is waiting any more
                string note = null;
                if (Saved != null)
                {
                    // The colours are saved already. If the drawing will not redraw, say so in the
                    // footer rather than losing the colours because the redraw throws.
                    try { note = Saved(_src); }
                    catch (Exception ex) { Core.Fault.Note("PresentationPaletteWindow.Saved", ex); note = "the drawing was not redrawn — " + ex.Message; }
                }
                // The callback's note is shown when it returns one; otherwise the footer falls
                // back to the written-file message.
                Say("Saved · " + (note ?? "palette.json written"), false);
                // The repaint clears the amber markers now that working and saved agree.
                Paint();
            }
            catch (Exception ex) { Core.Fault.Note("PresentationPaletteWindow.Save", ex); Say("Not saved — " + ex.Message, true); }
        }
        /// <summary>
        /// The window closes through Hn.CloseQuietly.
        /// </summary>
        private void Cancel_Click(object sender, RoutedEventArgs e) { Hn.CloseQuietly(this); }
        private void Reset_Click(object sender, RoutedEventArgs e)
        {
            // Reset replaces the working palette with the shipped one, but nothing is written
            // until Save, so the footer and close guard count every difference from the saved
            // palette.
            _working = PresPalette.Shipped();
            _working.Finish.Clear();
            foreach (KeyValuePair<string, string> kv in _src.Finish) _working.Finish[kv.Key] = kv.Value;   // the finish keeps its saved colours
            // The footer names the reset; if the shipped colours match the saved ones, it reads as
            // back as saved.
            Paint(); Foot("the shipped colours");
        }
    }
}
