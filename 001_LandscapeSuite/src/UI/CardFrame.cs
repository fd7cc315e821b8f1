/*
 * Builds the WPF pieces a card is made of: tier, code and shelf chips, a name that is shown or
 * renamed in place, tab pickers, key/value row grids, ledger rows, folding head-bar parts, pick
 * rows and a back strip. Each instance keeps three things. The first is the owner element that
 * every brush lookup and Hn helper is given. The second is a memory of which parts are folded,
 * keyed by title. The third is a registry of keyed rows: hovering or focusing a registered row
 * calls Light, which repaints every registered row and passes the key to OnLight. Clear empties
 * only the registry, so the fold memory and the lit key carry over when a card's rows are built
 * again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using LandscapeSuite.Core;

namespace LandscapeSuite.UI
{
    /// <summary>The pieces every card is built from.</summary>
    public sealed class CardFrame
    {
        /// <summary>
        /// The owner element handed to every Hn helper and to B. It is set once by the constructor
        /// and never replaced.
        /// </summary>
        private readonly FrameworkElement _o;
        public CardFrame(FrameworkElement owner) { _o = owner; }
        /// <summary>
        /// Every colour in this class is fetched here by a key string such as "HnAmber", with the
        /// owner passed along to Hn.Br. The only brush not looked up this way is
        /// Brushes.Transparent.
        /// </summary>
        private Brush B(string key) { return Hn.Br(_o, key); }


        /// <summary>The tabs in the order they are offered.</summary>
        public static readonly string[] TabOrder = { "Photo", "Plan", "Section", "Hatch", "Elevation", "Beam" };

        /// <summary>The words that are never shown on a card: the layer and
        /// print settings.</summary>
        public static readonly string[] NeverOnACard =
        { "Layer", "How It Prints", "Prints As", "Print Look", "Plot Style" };

        // =============================================================
        // CARD GEOMETRY
        // =============================================================

        /// <summary>The fixed width of the key column (px) of a row grid.</summary>
        public const double KeyWidth = 120;

        /// <summary>The width of the key column of a ledger row (px).</summary>
        public const double LedgerKey = 124;

        /// <summary>The height of a ledger row and of a part's head bar.</summary>
        public const double LedgerRowH = 28;

        /// <summary>The width of the › column, and a row's minimum height.</summary>
        public const double LedgerGo = 26;

        /// <summary>The minimum height of a fact row (its key may wrap).</summary>
        public const double LedgerFactH = 24;

        /// <summary>
        /// Fold memory keyed by a part's title, compared ordinally, so "Trees" and "trees" are
        /// separate parts while two parts with the same title share one fold. Group, LedgerGroup,
        /// LedgerPlaced and Unfold write here and IsFolded reads it. Entries last as long as this
        /// CardFrame, which is what keeps a fold across redraws.
        /// </summary>
        private readonly Dictionary<string, bool> _folded =
            new Dictionary<string, bool>(StringComparer.Ordinal);

        /// <summary>Which parts are folded (key = the part's own words).</summary>
        public bool IsFolded(string title, bool start)
        {
            bool f;
            // A null title reads as the empty string, the same key Group and LedgerGroup use for
            // it. A title with no stored fold returns the caller's start value, so startFolded
            // only matters until a fold is first recorded.
            return _folded.TryGetValue(title ?? "", out f) ? f : start;
        }

        /// <summary>A folding part. It remembers its fold by its title and
        /// starts folded only when asked.</summary>
        public Border Group(string title, string sub, UIElement body, bool startFolded = false)
        {
            // The empty-string key stands for a null title here too, so the lookup and the later
            // write use the same entry.
            string key = title ?? "";
            // The callback stores the bool it receives under the title. Later IsFolded calls read
            // that entry when the part is built again.
            Border g = Hn.Group(_o, title, sub, null, body, false, IsFolded(key, startFolded),
                f => _folded[key] = f);
            // Leaves 7px below each part to space stacked groups; LedgerGroup uses 6px instead.
            g.Margin = new Thickness(0, 0, 0, 7);
            return g;
        }



        // ---- the tier bar: Library / Project / Placed, never abbreviated -------

        /// <summary>The words on a tier bar. <paramref name="where"/> is the
        /// drawing's name, or null.</summary>
        public static string TierWords(CardTier tier, string where)
        {
            // The drawing name is trimmed and upper-cased first, so a null or blank name counts as
            // none. For example "  site a " becomes "SITE A" and Placed reads "PLACED · SITE A",
            // while "   " gives plain "PLACED".
            string w = (where ?? "").Trim().ToUpperInvariant();
            switch (tier)
            {
                // The Library words never carry the drawing name, even when one is given.
                case CardTier.Library: return "LIBRARY";
                case CardTier.Placed:  return w.Length == 0 ? "PLACED" : "PLACED · " + w;
                // Every tier other than Library and Placed lands here, Card included, so a Card
                // tier reads as PROJECT too.
                default:               return w.Length == 0 ? "PROJECT" : "PROJECT · " + w;
            }
        }

        /// <summary>The big button's words for a tier, changed or not.</summary>
        public static string PrimaryWords(CardTier tier, bool changed)
        {
            switch (tier)
            {
                // Only Card and Placed change their words with the changed flag. An unchanged Card
                // offers "▶ Place" and a changed one "Save and Place ▶"; Placed moves from "Save
                // This One" to "Save".
                case CardTier.Card:   return changed ? "Save and Place ▶" : "▶ Place";
                case CardTier.Placed: return changed ? "Save" : "Save This One";
                // Any other tier reads "Save" whether changed or not.
                default:              return "Save";
            }
        }


        // ---- tabs: the one widget, drawn once ----------------------------------

        /// <summary>The tiers' own colours, brushes and words.</summary>
        public Border TierChip(CardTier tier, string where)
        {
            // The edge colour follows the tier: amber for Placed, the selection edge for Library,
            // and the ok colour for anything else, Card included.
            string ink =
                tier == CardTier.Placed  ? "HnAmber" :
                tier == CardTier.Library ? "HnSelEdge" : "HnOk";
            // Only a Card tier uses the selection ink for its text and the selection fill. The
            // other tiers write in their edge colour on the sunken fill.
            string wk = tier == CardTier.Card ? "HnSelInk" : ink;
            // The tooltip uses the same three-way split as the edge colour, so a Card tier gets
            // the project-copy tooltip. Tier words past 150px are cut with an ellipsis.
            return new Border
            {
                Height = 18, Padding = new Thickness(6, 0, 6, 0),
                Margin = new Thickness(0, 0, 8, 0), CornerRadius = new CornerRadius(2),
                Background = tier == CardTier.Card ? B("HnSel") : B("HnSunken"),
                BorderBrush = B(ink), BorderThickness = new Thickness(1),
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = tier == CardTier.Placed ? "This one, placed in the drawing: This One is its own; the rows under it are its type's."
                         : tier == CardTier.Library ? "The library's own record: a project that takes it gets its own copy."
                         : "This project's own copy: the library is not touched.",
                Child = new TextBlock
                {
                    Text = TierWords(tier, where), FontSize = 10, FontWeight = FontWeights.Bold,
                    Foreground = B(wk), VerticalAlignment = VerticalAlignment.Center,
                    MaxWidth = 150, TextTrimming = TextTrimming.CharacterEllipsis
                }
            };
        }

        /// <summary>A code as a code: in the mono face, in a little well,
        /// so a code never reads as just another word in the name.</summary>
        public Border CodeChip(string code)
        {
            // A null code shows as an empty chip, because the text falls back to "".
            TextBlock t = new TextBlock
            {
                Text = code ?? "", FontFamily = Hn.CodeFont, FontSize = 12.5,
                FontWeight = FontWeights.Bold, Foreground = B("HnSelInk"),
                VerticalAlignment = VerticalAlignment.Center
            };
            // The sunken fill and picture-edge border set the code apart from the name beside it.
            // The 8px right margin spaces the next item in a header row.
            return new Border
            {
                Margin = new Thickness(0, 0, 8, 0), Padding = new Thickness(6, 0, 6, 0),
                Height = 20, Background = B("HnSunken"),
                BorderBrush = B("HnPicEdge"), BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(2), VerticalAlignment = VerticalAlignment.Center,
                Child = t
            };
        }

        /// <summary>The name, renameable in place: double-clicking the words
        /// calls <paramref name="edit"/>. The amber and "was" mark a name
        /// that differs from what it was.</summary>
        public FrameworkElement NameTitle(string name, string was, string tip, Action edit)
        {
            // The name counts as changed only when a previous name is given and differs by exact,
            // case-sensitive comparison. A null or empty was never marks a change, while "oak"
            // against "Oak" does.
            bool changed = !string.IsNullOrEmpty(was) &&
                !string.Equals(was, name, StringComparison.Ordinal);
            StackPanel rowp = new StackPanel
            {
                Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center
            };
            // The transparent background makes the whole padded area hit-testable, so a
            // double-click between letters still reaches the handler. The tooltip gains " ·
            // Double-click to rename" only with an edit action. With no tip it reads just
            // "Double-click to rename", and with no action it is the tip alone.
            TextBlock nl = new TextBlock
            {
                Text = name ?? "", FontSize = 13.5, FontWeight = FontWeights.SemiBold,
                MaxWidth = 260, TextTrimming = TextTrimming.CharacterEllipsis,
                Foreground = changed ? B("HnAmber") : B("HnSelInk"),
                VerticalAlignment = VerticalAlignment.Center,
                Padding = new Thickness(2, 0, 2, 0), Background = Brushes.Transparent,
                Cursor = edit == null ? Cursors.Arrow : Cursors.IBeam,
                ToolTip = tip + (edit == null ? "" : (string.IsNullOrEmpty(tip) ? "" : " · ") + "Double-click to rename")
            };
            if (edit != null)
                nl.MouseLeftButtonDown += (s, e) =>
                {
                    // Only the second click of a double-click calls edit. Marking it handled keeps
                    // that click from travelling on to the elements around the title.
                    if (e.ClickCount == 2) { e.Handled = true; edit(); }
                };
            rowp.Children.Add(nl);
            // The "was" line is added only in the changed case, so an unchanged or never-renamed
            // name shows alone.
            if (changed) rowp.Children.Add(WasWords(was));
            return rowp;
        }

        /// <summary>The name as a box: the same in-place rename everywhere.
        /// Enter, Escape or a click away ends it.</summary>
        public FrameworkElement NameEditor(string text, string was, Action<string> typed,
                                           Action done, out TextBox box)
        {
            StackPanel row = new StackPanel
            {
                Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center
            };
            TextBox b = null;
            // The callback forwards each string it receives to typed and does nothing when typed
            // is null.
            b = Hn.Box(_o, text ?? "", s => { if (typed != null) typed(s); });
            b.Width = 210; b.Height = 22; b.FontSize = 12.5; b.FontWeight = FontWeights.SemiBold;
            // The amber colour is chosen once, from the starting text against was, using the same
            // exact comparison as NameTitle.
            b.Foreground = !string.IsNullOrEmpty(was) &&
                !string.Equals(was, text, StringComparison.Ordinal) ? B("HnAmber") : B("HnSelInk");
            b.KeyDown += (s, e) =>
            {
                // This handler does not touch the text, so Escape ends the edit exactly as Enter
                // does. Marking the key handled keeps it from reaching the elements around the
                // box.
                if (e.Key == System.Windows.Input.Key.Return || e.Key == System.Windows.Input.Key.Escape)
                { e.Handled = true; if (done != null) done(); }
            };
            // Losing keyboard focus also calls done. As a result, done can run more than once for
            // one edit, for example on Enter and again when focus then leaves the box.
            b.LostKeyboardFocus += (s, e) => { if (done != null) done(); };
            row.Children.Add(b);
            // Unlike NameTitle, the "was" line appears whenever was is non-empty, even when it
            // equals the text.
            if (!string.IsNullOrEmpty(was))
                row.Children.Add(WasWords(was));
            // The out parameter gives the caller the box itself, while the return value is the row
            // holding the box and its "was" line.
            box = b;
            return row;
        }

        /// <summary>
        /// Two runs in one TextBlock let only the old name be italic while the whole line shares
        /// one trim width.
        /// </summary>
        private TextBlock WasWords(string was)
        {
            // "was" + the old name, trimmed to 160px.
            return new TextBlock
            {
                FontSize = 11, Foreground = B("HnInk3"),
                Margin = new Thickness(6, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center, MaxWidth = 160,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Inlines = { new Run("was "), new Run(was) { FontStyle = FontStyles.Italic } }
            };
        }

        /// <summary>The words for a rename: "Name: Old → New".</summary>
        public static string NameChangeWords(string was, string now)
        {
            // Null parts concatenate as empty text. NameChangeWords("Oak", "Maple") gives "Name:
            // Oak → Maple", and NameChangeWords(null, "Maple") gives "Name:  → Maple".
            return "Name: " + was + " → " + now;
        }

        /// <summary>A part's one-line "what" for its header, trimmed to
        /// <paramref name="maxWidth"/> with the full text on hover.</summary>
        public TextBlock What(string text, double maxWidth)
        {
            // A null text shows empty with no tooltip. Longer text is cut at maxWidth and can be
            // read in full on hover.
            return new TextBlock
            {
                Text = text ?? "", Margin = new Thickness(8, 0, 0, 0),
                FontSize = 11.5, Foreground = B("HnInk3"),
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxWidth = maxWidth, ToolTip = text
            };
        }

        /// <summary>A type's or template's shelf path as a chip.</summary>
        public Border ShelfPathChip(string path)
        {
            // The shown text swaps each " › " separator for " ▸ ", while the tooltip keeps the
            // path as given. For example "Trees › Deciduous" shows as "Trees ▸ Deciduous". A null
            // path gives an empty chip with no tooltip.
            return new Border
            {
                Margin = new Thickness(8, 0, 0, 0), Padding = new Thickness(6, 1, 6, 1),
                BorderBrush = B("HnEdge"), BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(2), VerticalAlignment = VerticalAlignment.Center,
                ToolTip = path,
                Child = new TextBlock
                {
                    Text = (path ?? "").Replace(" › ", " ▸ "), FontSize = 11,
                    Foreground = B("HnInk2"), MaxWidth = 190,
                    TextTrimming = TextTrimming.CharacterEllipsis
                }
            };
        }

        /// <summary>The library's state on a card: a ✓ when the same,
        /// otherwise a button to update.</summary>
        public FrameworkElement LibraryState(bool changed, Action update)
        {
            // With no change the result is a plain label with no action, so update is never wired
            // in that case.
            if (!changed)
                return new TextBlock
                {
                    Text = "✓ Same as the Library", FontSize = 11, Foreground = B("HnOk"),
                    Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center
                };
            // The button comes from Hn.BtnSmall with the update action attached, then is
            // recoloured amber and fixed at 20px high to sit in a header row.
            Button u = Hn.BtnSmall(_o, "The Library Changed · Update…", update);
            u.Foreground = B("HnAmber");
            u.Margin = new Thickness(0, 0, 8, 0);
            u.Height = 20;
            return u;
        }

        /// <summary>The tabs in <see cref="TabOrder"/> order, whatever order
        /// they come in; blanks and repeats dropped, unknown tabs last.</summary>
        public static List<string> Ordered(IEnumerable<string> tabs)
        {
            // Blanks and repeats are dropped first. Each tab then sorts by its index in TabOrder,
            // and an unknown tab is given TabOrder.Length so it follows every known one. OrderBy
            // is stable, so unknown tabs keep their incoming order. Example: { "Beam", "", "Plan",
            // "Custom", "Plan" } becomes { "Plan", "Beam", "Custom" }. Null input gives an empty
            // list.
            return (tabs ?? new string[0])
                .Where(t => !string.IsNullOrEmpty(t)).Distinct(StringComparer.Ordinal)
                .OrderBy(t => { int i = Array.IndexOf(TabOrder, t); return i < 0 ? TabOrder.Length : i; })
                .ToList();
        }

        /// <summary>A segmented tab picker, 75px per tab (at least two).</summary>
        public Grid Tabs(IEnumerable<string> tabs, string now, Action<string> pick)
        {
            // This ordered list both supplies the segment words and maps the callback's index back
            // to a tab, so the two stay in step.
            List<string> order = Ordered(tabs);
            // A current tab that is null or not in the list falls back to index 0, so the first
            // tab shows as picked.
            int on = Math.Max(0, order.IndexOf(now ?? ""));
            Grid g = Hn.Seg(_o, order.ToArray(), on, i =>
            {
                // The index is checked against the ordered list before use, and one outside it is
                // ignored.
                if (pick != null && i >= 0 && i < order.Count) pick(order[i]);
            });
            g.Margin = new Thickness(0, 0, 0, 3);
            g.HorizontalAlignment = HorizontalAlignment.Left;
            // Allows 75px per tab, but never less than two tabs' worth: three tabs give 225px, one
            // tab or none give 150px.
            g.Width = 75 * Math.Max(2, order.Count);
            return g;
        }


        // ---- the key/row ledger ------------------------------------------------

        public Grid NewGrid()
        {
            // Only the two columns are set here: the fixed KeyWidth key column and the value
            // column taking the rest. Row, Span, ReadRow and CapRow append rows one at a time,
            // each reading RowDefinitions.Count as its new index.
            return new Grid
            {
                Background = B("HnSunken"),
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = new GridLength(KeyWidth) },
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }
                }
            };
        }

        /// <summary>One key/value row: the key cell then the value cell.
        /// The amber lit bar is drawn over the key's left edge. Hovering
        /// either cell lights the whole row.</summary>
        public CardRowCells Row(Grid grid, string key, string label, string tip,
                                UIElement dot, UIElement control)
        {
            // The count before adding is the index of the row about to be added, so rows stack in
            // call order.
            int r = grid.RowDefinitions.Count;
            // Each row is at least LedgerGo (26px) high and grows with its content.
            grid.RowDefinitions.Add(new RowDefinition
            { MinHeight = LedgerGo, Height = GridLength.Auto });

            // The dot is docked right before the label is added, because LastChildFill gives the
            // last child the leftover width. The label then fills up to the dot and trims with an
            // ellipsis.
            DockPanel keyIn = new DockPanel { LastChildFill = true, Margin = new Thickness(8, 0, 7, 0) };
            if (dot != null)
            {
                DockPanel.SetDock(dot, Dock.Right);
                keyIn.Children.Add(dot);
            }
            TextBlock lab = new TextBlock
            {
                Text = label ?? "", FontSize = 11.5, Foreground = B("HnInk2"),
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                ToolTip = string.IsNullOrEmpty(tip) ? null : tip
            };
            keyIn.Children.Add(lab);

            // The bar shares the key cell's grid with the label and is added after it, so it draws
            // on top at the left edge. It starts collapsed, and only Light shows it.
            Rectangle bar = LitBar();
            Grid kg = new Grid();
            kg.Children.Add(keyIn);
            kg.Children.Add(bar);

            Border keyCell = new Border
            {
                Background = B("HnKeyCell"), BorderBrush = B("HnRowLine"),
                BorderThickness = new Thickness(0, 0, 1, 1), // no left edge: the bar is there
                Child = kg
            };
            // The value cell carries the same tooltip as the label, so hovering either cell shows
            // it.
            Border valCell = new Border
            {
                BorderBrush = B("HnRowLine"),
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(6, 3, 6, 3), Child = control,
                ToolTip = string.IsNullOrEmpty(tip) ? null : tip
            };
            Grid.SetRow(keyCell, r); Grid.SetColumn(keyCell, 0);
            Grid.SetRow(valCell, r); Grid.SetColumn(valCell, 1);
            grid.Children.Add(keyCell);
            grid.Children.Add(valCell);

            // These are the cells Light repaints. Row leaves Go empty, so a lit label here takes
            // the selection ink.
            CardRowCells cells = new CardRowCells
            {
                Key = keyCell, Val = valCell, Bar = bar, Label = lab
            };
            // Without a key the row is built but never registered, so it neither lights nor is
            // repainted by Light.
            if (!string.IsNullOrEmpty(key))
                Hook(key, cells);
            return cells;
        }

        /// <summary>A band that spans both columns.</summary>
        public Border Span(Grid grid, string key, UIElement content)
        {
            // A span row has no minimum height and covers both columns. It is not registered, so
            // Light never repaints it.
            int r = grid.RowDefinitions.Count;
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Border b = new Border
            {
                BorderBrush = B("HnRowLine"), BorderThickness = new Thickness(0, 0, 0, 1),
                Child = content
            };
            Grid.SetRow(b, r); Grid.SetColumn(b, 0); Grid.SetColumnSpan(b, 2);
            grid.Children.Add(b);
            // Hovering a keyed span lights that key on the registered rows. Focus inside it does
            // not, since only MouseEnter is wired.
            if (!string.IsNullOrEmpty(key))
                b.MouseEnter += (o, e) => { if (_lit != key) Light(key); };
            return b;
        }



        /// <summary>The amber bar that marks the lit row.</summary>
        public Rectangle LitBar()
        {
            // Three pixels wide with no height set, so it stretches to the full height of the key
            // cell it sits in.
            return new Rectangle
            {
                Width = 3, Fill = B("HnLit"), HorizontalAlignment = HorizontalAlignment.Left,
                Visibility = Visibility.Collapsed
            };
        }

        /// <summary>Which value the card is talking about, or null.</summary>
        public string Lit { get { return _lit; } }

        /// <summary>
        /// The key last lit, or the one set by LitNext. It starts null, and Clear leaves it as it
        /// is.
        /// </summary>
        private string _lit;
        /// <summary>
        /// The registry of keyed rows, compared ordinally. A second Hook with the same key replaces
        /// the cells stored for it.
        /// </summary>
        private readonly Dictionary<string, CardRowCells> _cells =
            new Dictionary<string, CardRowCells>(StringComparer.Ordinal);

        public IEnumerable<string> Keys { get { return _cells.Keys; } }

        /// <summary>
        /// Only the registry is emptied. The lit key, the fold memory and the handlers already
        /// attached to old elements all remain.
        /// </summary>
        public void Clear() { _cells.Clear(); }

        /// <summary>Called with the key each time a row is lit.</summary>
        public Action<string> OnLight;

        /// <summary>Give one row's cells a key: hovering a cell or focusing
        /// inside it lights the key, and <see cref="Light(string)"/> lights
        /// it from elsewhere.</summary>
        public void Hook(string key, CardRowCells cells)
        {
            _cells[key] = cells;
            // Both the key and value cells are wired. LedgerRow passes no value cell, and a null
            // cell is skipped.
            foreach (Border b in new[] { cells.Key, cells.Val })
            {
                if (b == null) continue;
                // Hover lights only when the key is not already lit, so moving between the cells
                // of the lit row repaints nothing. Focus lights every time, even for the key
                // already lit.
                b.MouseEnter += (o, e) => { if (_lit != key) Light(key); };
                b.PreviewGotKeyboardFocus += (o, e) => Light(key);
            }
        }


        /// <summary>
        /// Sets the lit key, then repaints every registered row: the matching one on and all others
        /// off. A key that matches no row therefore turns every row off. Each repaint step is
        /// skipped for any part the cells lack.
        /// </summary>
        public void Light(string key)
        {
            _lit = key;
            foreach (KeyValuePair<string, CardRowCells> p in _cells)
            {
                bool on = p.Key == key;
                CardRowCells c = p.Value;
                // Only the lit row shows its bar. Ledger rows have no bar, so this step does
                // nothing for them.
                if (c.Bar != null) c.Bar.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
                // Both backgrounds change only when there is a value cell. Rows from LedgerRow
                // have none, so they keep their backgrounds and show the light through the label
                // and the › alone.
                if (c.Val != null)
                {
                    c.Val.Background = on ? B("HnRowHot") : null;
                    if (c.Key != null) c.Key.Background = on ? B("HnKeyHot") : B("HnKeyCell");
                }
                // When lit, the label takes the plain ink in a row with a › and the selection ink
                // otherwise. When not lit, it takes the secondary ink.
                if (c.Label != null)
                    c.Label.Foreground = on ? (c.Go != null ? (Brush)B("HnInk") : B("HnSelInk")) : (Brush)B("HnInk2");
                if (c.Go != null)
                    c.Go.Foreground = on ? B("HnLit") : B("HnInk3");
            }
            // An exception from OnLight is passed to Fault.Note and not rethrown, so the hover or
            // focus handler that called Light still returns normally.
            if (OnLight != null)
                try { OnLight(key); }
                catch (Exception ex) { Fault.Note("CardFrame — a lit row was not said", ex); }
        }

        /// <summary>A read-only row: a label and a value, nothing to edit.</summary>
        public void ReadRow(Grid grid, string key, string label, UIElement value)
        {
            // Laid out like Row, but with no dot, no tooltip and no registration in the lit set.
            int r = grid.RowDefinitions.Count;
            grid.RowDefinitions.Add(new RowDefinition
            { MinHeight = LedgerGo, Height = GridLength.Auto });
            Rectangle bar = LitBar();
            Grid kg = new Grid();
            kg.Children.Add(new TextBlock
            {
                Text = label ?? "", FontSize = 11.5, Foreground = B("HnInk2"),
                Margin = new Thickness(8, 0, 7, 0),
                VerticalAlignment = VerticalAlignment.Center
            });
            kg.Children.Add(bar);
            Border keyCell = new Border
            {
                Background = B("HnKeyCell"), BorderBrush = B("HnRowLine"),
                BorderThickness = new Thickness(0, 0, 1, 1), Child = kg
            };
            Border valCell = new Border
            {
                BorderBrush = B("HnRowLine"),
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(6, 3, 6, 3), Child = value
            };
            Grid.SetRow(keyCell, r); Grid.SetColumn(keyCell, 0);
            Grid.SetRow(valCell, r); Grid.SetColumn(valCell, 1);
            grid.Children.Add(keyCell);
            grid.Children.Add(valCell);
            // Hovering either cell lights the key, even an empty one. Because the row is not
            // registered, Light does not show its own bar or colours.
            foreach (Border b in new[] { keyCell, valCell })
                b.MouseEnter += (o, e) => { if (_lit != key) Light(key); };
        }



        /// <summary>
        /// A plain TextBox sized for a header, not built through Hn.Box. With no typed action it is
        /// read-only and shows an arrow cursor.
        /// </summary>
        public TextBox NameBox(string name, bool italic, Action<string> typed)
        {
            TextBox b = new TextBox
            {
                Text = name ?? "", Width = 190, Height = 22, FontSize = 12.5,
                FontWeight = FontWeights.SemiBold,
                FontStyle = italic ? FontStyles.Italic : FontStyles.Normal,
                Background = B("HnSunken"), Foreground = B("HnSelInk"),
                BorderBrush = B("HnEdge2"), BorderThickness = new Thickness(1),
                CaretBrush = B("HnInk"), Padding = new Thickness(4, 0, 4, 0),
                VerticalContentAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center,   // sits on the row centre, not glued top
                IsReadOnly = typed == null,
                ToolTip = name
            };
            if (typed != null)
            {
                // Amber while different from the name it started with.
                string was = name ?? "";
                // Every text change first recolours the border, then calls typed with the
                // untrimmed text. Example: starting from "Oak", the text "Oak " keeps the normal
                // edge because both sides are trimmed, while "Oaks" turns it amber.
                b.TextChanged += (s, e) =>
                {
                    bool changed = !string.Equals(b.Text.Trim(), was.Trim(),
                        StringComparison.Ordinal);
                    b.BorderBrush = changed ? B("HnAmber") : B("HnEdge2");
                    // An exception from typed is passed to Fault.Note and not rethrown. By then
                    // the border colour has already been set.
                    try { typed(b.Text); } catch (Exception ex) { Fault.Note("CardFrame — the name box", ex); }
                };
            }
            else
            {
                b.Cursor = Cursors.Arrow;
            }
            // The automation name "Name" identifies the box to accessibility and UI Automation
            // clients, since no label is attached to it.
            System.Windows.Automation.AutomationProperties.SetName(b, "Name");
            return b;
        }

        /// <summary>A small grey line of words, trimmed to 170px.</summary>
        public TextBlock Alt(string text)
        {
            // The tooltip carries the full text because anything past 170px is cut.
            return new TextBlock
            {
                Text = text ?? "", FontSize = 11.5, Foreground = B("HnInk2"),
                Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center,
                MaxWidth = 170, TextTrimming = TextTrimming.CharacterEllipsis,
                ToolTip = text
            };
        }

        /// <summary>A shelf pill, neutral: a shelf is not a tier.</summary>
        public Border ShelfChip(string shelf)
        {
            // Uses a neutral sunken fill and edge, unlike TierChip, which colours by tier.
            return new Border
            {
                Height = 18, Padding = new Thickness(7, 0, 7, 0),
                CornerRadius = new CornerRadius(2), Margin = new Thickness(0, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Background = B("HnSunken"),
                BorderBrush = B("HnEdge2"), BorderThickness = new Thickness(1),
                Child = new TextBlock
                {
                    Text = shelf ?? "", FontSize = 10.5, Foreground = B("HnInk2"),
                    VerticalAlignment = VerticalAlignment.Center
                }
            };
        }


        /// <summary>A flat ghost verb button (Rename, Delete, …): no chrome.</summary>
        public Button Verb(string text, Action act)
        {
            // Starts from the button Hn.BtnSmall returns, then strips its fill and border, leaving
            // only 12px text in a 22px-high button. MinWidth 0 lets a short word keep a short
            // button.
            Button b = Hn.BtnSmall(_o, text, act);
            b.Background = Brushes.Transparent;
            b.BorderThickness = new Thickness(0);
            b.Height = 22;
            b.Padding = new Thickness(6, 0, 6, 0);
            b.Margin = new Thickness(2, 0, 0, 0);
            b.FontSize = 12d;
            b.Foreground = B("HnInk");
            b.MinWidth = 0;
            return b;
        }

        // =============================================================
        // THE PILLS
        // =============================================================

        /// <summary>The tabs as a pill in a sunken well, in
        /// <see cref="Ordered"/> order; the current one is lit.</summary>
        public Border PillTabs(IEnumerable<string> tabs, string now, Action<string> pick)
        {
            // Uses the same ordering as Tabs, but lights a segment only on an exact match with
            // now. When now is not in the list no segment is lit, whereas Tabs falls back to the
            // first.
            List<string> order = Ordered(tabs);
            StackPanel pill = new StackPanel { Orientation = Orientation.Horizontal };
            foreach (string scope in order)
            {
                // Each segment's handler captures its own copy of the tab word.
                string s = scope;
                bool on = s == now;
                Border seg = new Border
                {
                    Padding = new Thickness(14, 2, 14, 3), CornerRadius = new CornerRadius(4),
                    Background = on ? B("HnSel") : Brushes.Transparent,
                    Cursor = Cursors.Hand,
                    Child = new TextBlock
                    {
                        Text = s, FontSize = 11.5, FontWeight = FontWeights.SemiBold,
                        Foreground = on ? B("HnSelInk") : B("HnInk2")
                    }
                };
                System.Windows.Automation.AutomationProperties.SetName(seg, s);
                // A click picks on mouse-up and passes the tab's word, not its index. With a null
                // pick nothing happens.
                seg.MouseLeftButtonUp += (sx, e) => { if (pick != null) pick(s); };
                pill.Children.Add(seg);
            }
            return new Border
            {
                Background = B("HnSunken"), BorderBrush = B("HnPicEdge"),
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6),
                Padding = new Thickness(2), HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 0, 0, 3), Child = pill
            };
        }

        /// <summary>Joined option buttons; only the pressed one lights.
        /// Options that can't be picked are greyed and say why on hover.</summary>
        public Border Joined(string[] words, int on, Action<int> pick, bool[] can = null, string[] why = null)
        {
            StackPanel pill = new StackPanel { Orientation = Orientation.Horizontal };
            // words must be non-null, since its Length drives the loop. can and why may be shorter
            // than words or null.
            for (int i = 0; i < words.Length; i++)
            {
                int n = i;
                bool pressed = (i == on);
                // An option is pickable unless can marks it false; a missing can, or an index past
                // its end, counts as pickable. Example: three words with can = { true, false }
                // leave the second greyed and the third pickable.
                bool ok = (can == null || i >= can.Length || can[i]);
                // Every option but the first draws a 1px left edge, which forms the dividers
                // between the joined buttons. The pressed colours win even over a greyed option,
                // and an on value outside the range presses none. A why entry shows on hover
                // whether or not the option can be picked.
                Border w = new Border
                {
                    Height = 20, Padding = new Thickness(7, 0, 7, 0),
                    Background = pressed ? B("HnSel") : B("HnSunken"),
                    BorderBrush = B("HnPicEdge"),
                    BorderThickness = new Thickness(i != 0 ? 1 : 0, 0, 0, 0),
                    Cursor = ok ? Cursors.Hand : Cursors.Arrow,
                    ToolTip = why != null && i < why.Length ? why[i] : null,
                    Child = new TextBlock
                    {
                        Text = words[i], FontSize = 11.5, VerticalAlignment = VerticalAlignment.Center,
                        Foreground = pressed ? B("HnSelInk") : (ok ? B("HnInk") : B("HnInkOff"))
                    }
                };
                System.Windows.Automation.AutomationProperties.SetName(w, words[i]);
                // Greyed options get no handler at all, so clicking them does nothing.
                if (ok && pick != null) w.MouseLeftButtonUp += (s, e) => pick(n);
                pill.Children.Add(w);
            }
            return new Border
            {
                BorderBrush = B("HnPicEdge"), BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(2), VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Left, Child = pill
            };
        }

        /// <summary>The frame's own number box: a fixed width and height.</summary>
        public TextBox Num(string text, Action<string> typed)
        {
            // The box comes from Hn.NumBox, and its callback forwards strings to typed only when
            // one is given. Only the size, font and padding are set here.
            TextBox b = Hn.NumBox(_o, text ?? "", s => { if (typed != null) typed(s); });
            b.Width = 54;
            b.Height = 20;
            b.FontSize = 14;
            b.Padding = new Thickness(2, 0, 4, 0);
            b.VerticalAlignment = VerticalAlignment.Center;
            return b;
        }

        /// <summary>A unit word after a box: "ft", "″", "×", "°".</summary>
        public TextBlock Unit(string text)
        {
            return new TextBlock
            {
                Text = text ?? "", FontSize = 11, Foreground = B("HnInk3"),
                Margin = new Thickness(5, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center
            };
        }

        /// <summary>A caption line spanning both columns of a row grid.</summary>
        public void CapRow(Grid grid, string text)
        {
            // A caption with a 20px minimum height spanning both columns. It has no key and takes
            // no part in lighting.
            int r = grid.RowDefinitions.Count;
            grid.RowDefinitions.Add(new RowDefinition
            { MinHeight = 20, Height = GridLength.Auto });
            TextBlock t = new TextBlock
            {
                Text = text ?? "", FontSize = 10, FontWeight = FontWeights.SemiBold,
                Foreground = B("HnInk3"),
                Margin = new Thickness(8, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            Border b = new Border
            {
                Background = B("HnKeyCell"),
                BorderBrush = B("HnRowLine"), BorderThickness = new Thickness(0, 0, 0, 1),
                Child = t
            };
            Grid.SetRow(b, r);
            Grid.SetColumn(b, 0);
            Grid.SetColumnSpan(b, 2);
            grid.Children.Add(b);
        }

        /// <summary>A small card verb (Rename, Import, Delete, ⟳ Update),
        /// small enough to sit inside a row.</summary>
        public Button Mini(string text, Action act)
        {
            // Like Verb it starts from Hn.BtnSmall, but it keeps its chrome and is smaller: 20px
            // high with 11px text.
            Button b = Hn.BtnSmall(_o, text, act);
            b.Height = 20;
            b.Padding = new Thickness(6, 0, 6, 0);
            b.FontSize = 11;
            b.MinWidth = 0;
            b.VerticalAlignment = VerticalAlignment.Center;
            return b;
        }

        /// <summary>A chip in a strip: lit when on, a dashed outline when dashed.</summary>
        public Border StripChip(string text, bool on, bool dashed, Action click)
        {
            // The on state decides the colours first, then dashed. An on chip that is also dashed
            // keeps the selection colours but gets the dashed outline instead of a solid border.
            TextBlock t = new TextBlock
            {
                Text = text ?? "", FontSize = 11,
                Foreground = on ? B("HnSelInk") : dashed ? B("HnInk2") : B("HnInk"),
                VerticalAlignment = VerticalAlignment.Center
            };
            Border chip = new Border
            {
                CornerRadius = new CornerRadius(2), Margin = new Thickness(0, 0, 4, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Background = on ? B("HnSel") : dashed ? Brushes.Transparent : B("HnKeyCell"),
                BorderBrush = on ? B("HnSelEdge") : B("HnEdge2"),
                BorderThickness = new Thickness(dashed ? 0 : 1),
                Cursor = click == null ? Cursors.Arrow : Cursors.Hand,
                ToolTip = text
            };
            // A Border cannot draw dashes, so the dashed look comes from a Rectangle with a stroke
            // 3 units on and 2 off. With no size set, the Rectangle stretches to the grid behind
            // the padded text.
            if (dashed)
            {
                Grid g = new Grid();
                g.Children.Add(new Rectangle
                {
                    Stroke = B("HnEdge2"), StrokeDashArray = new DoubleCollection { 3, 2 },
                    RadiusX = 2, RadiusY = 2
                });
                g.Children.Add(new Border { Padding = new Thickness(6, 2, 6, 2), Child = t });
                chip.Child = g;
            }
            else
            {
                // Without dashes the padding sits on the chip itself, matching the inner Border's
                // padding in the dashed case.
                chip.Padding = new Thickness(6, 2, 6, 2);
                chip.Child = t;
            }
            // With no click action the chip gets no handler and shows an arrow cursor.
            if (click != null)
                chip.MouseLeftButtonUp += (s, e) => click();
            System.Windows.Automation.AutomationProperties.SetName(chip, text ?? "");
            return chip;
        }

        /// <summary>A small "add" chip.</summary>
        public Border AddChip(string text, Action click)
        {
            // Always shows a hand cursor, even when no click action is given.
            Border b = new Border
            {
                Padding = new Thickness(7, 1, 7, 1), Margin = new Thickness(0, 2, 3, 2),
                CornerRadius = new CornerRadius(2), Background = B("HnSunken"),
                BorderBrush = B("HnEdge2"), BorderThickness = new Thickness(1),
                Cursor = Cursors.Hand,
                Child = new TextBlock { Text = text ?? "", FontSize = 11, Foreground = B("HnInk2") }
            };
            if (click != null)
                b.MouseLeftButtonUp += (s, e) => click();
            System.Windows.Automation.AutomationProperties.SetName(b, text ?? "");
            return b;
        }

        /// <summary>A list row: a 44px picture, a bold and a grey line, and
        /// an optional action on the right.</summary>
        public Grid ListRow(UIElement picture, string bold, string grey, UIElement act)
        {
            // Three columns: the 44px picture, the words taking the rest, and an auto-sized column
            // for the action.
            Grid g = new Grid { Margin = new Thickness(6, 5, 6, 5) };
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(44) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // ClipToBounds keeps a larger picture inside its 44px square.
            Border pic = new Border
            {
                Width = 44, Height = 44, Background = B("HnShot"),
                BorderBrush = B("HnPicEdge"), BorderThickness = new Thickness(1),
                Child = picture, ClipToBounds = true
            };
            g.Children.Add(pic);
            StackPanel words = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 8, 0)
            };
            words.Children.Add(new TextBlock
            {
                Text = bold ?? "", FontSize = 12, FontWeight = FontWeights.SemiBold,
                Foreground = B("HnSelInk"), TextTrimming = TextTrimming.CharacterEllipsis
            });
            words.Children.Add(new TextBlock
            {
                Text = grey ?? "", FontSize = 11, Foreground = B("HnInk3"),
                TextTrimming = TextTrimming.CharacterEllipsis
            });
            Grid.SetColumn(words, 1);
            g.Children.Add(words);
            if (act != null)
            {
                // Only a FrameworkElement can be centred here; any other UIElement keeps its own
                // alignment.
                FrameworkElement actEl = act as FrameworkElement;
                if (actEl != null) actEl.VerticalAlignment = VerticalAlignment.Center;
                Grid.SetColumn(act, 2);
                g.Children.Add(act);
            }
            return g;
        }

        /// <summary>Make a folding part open the next time it is drawn.</summary>
        public void Unfold(string title)
        {
            // Only the stored state changes. A part already drawn stays as it is until it is built
            // again, when IsFolded reads false.
            _folded[title ?? ""] = false;
        }

        /// <summary>Set the lit key without repainting or saying it.</summary>
        public void LitNext(string key)
        {
            // No row is repainted and OnLight is not called. Because the hover handlers skip a key
            // that is already lit, hovering that key's row afterwards does not repaint it, though
            // focusing it still does.
            _lit = key;
        }

        /// <summary>Restyle a chip to sit inside a ledger row.</summary>
        public void LedgerChip(Border chip)
        {
            // A null chip is ignored. The text is restyled only when the chip's child is a
            // TextBlock, as with TierChip and ShelfChip; a dashed StripChip, whose child is a
            // Grid, keeps its text as it was.
            if (chip == null) return;
            chip.Background = Brushes.Transparent;
            chip.BorderBrush = B("HnSelEdge");
            chip.Height = 20;
            TextBlock t = chip.Child as TextBlock;
            if (t != null)
            {
                t.Foreground = B("HnLit");
                t.FontSize = 10.5;
                t.FontWeight = FontWeights.SemiBold;
            }
        }

        /// <summary>Restyle a code chip to sit inside a ledger row.</summary>
        public void LedgerCode(Border chip)
        {
            // Follows the same null and child rules as LedgerChip. A CodeChip's child is a
            // TextBlock, so its code gets the 12px normal weight and the selection ink.
            if (chip == null) return;
            chip.Background = B("HnSel");
            chip.BorderBrush = B("HnSelEdge");
            chip.Height = 20;
            TextBlock t = chip.Child as TextBlock;
            if (t != null)
            {
                t.FontSize = 12;
                t.FontWeight = FontWeights.Normal;
                t.Foreground = B("HnSelInk");
            }
        }

        /// <summary>A folding ledger part: a head bar with ▸/▾, the title and
        /// a right-hand sub line; clicking the bar folds or opens the body.
        /// The fold is remembered by title.</summary>
        public Border LedgerGroup(string title, string sub, UIElement body, bool startFolded = false, string subInk = null)
        {
            // The fold is read once, when the part is built. A null title uses the empty key and
            // shows no title text.
            string key = title ?? "";
            bool folded = IsFolded(key, startFolded);
            // With no body the bar shows an arrow cursor and gets no click handler, so it cannot
            // fold.
            DockPanel head = new DockPanel
            {
                Height = LedgerRowH, Background = B("HnHeader"), LastChildFill = true,
                Cursor = body == null ? Cursors.Arrow : Cursors.Hand
            };
            TextBlock subT = new TextBlock
            {
                Text = sub ?? "", FontSize = 12, Foreground = B("HnInk2"),
                Margin = new Thickness(6, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 260
            };
            // FontWeight is assigned after Hn.Number, so the normal or semi-bold choice made here
            // is the weight that stands. A subInk key also switches the sub line to that brush.
            Hn.Number(subT);
            subT.FontWeight = subInk == null ? FontWeights.Normal : FontWeights.SemiBold;
            if (subInk != null) subT.Foreground = B(subInk);
            // The sub line is docked right and added first, and the chevron is docked left. The
            // title is added last, so it fills the space between them.
            DockPanel.SetDock(subT, Dock.Right);
            head.Children.Add(subT);
            TextBlock chev = new TextBlock
            {
                Text = folded ? "▸" : "▾", FontSize = 11, Foreground = B("HnInk"),
                Margin = new Thickness(10, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center
            };
            DockPanel.SetDock(chev, Dock.Left);
            head.Children.Add(chev);
            head.Children.Add(new TextBlock
            {
                Text = key, FontSize = 13, FontWeight = FontWeights.SemiBold,
                Foreground = B("HnInk"), VerticalAlignment = VerticalAlignment.Center
            });
            System.Windows.Automation.AutomationProperties.SetName(head, key);
            StackPanel stack = new StackPanel();
            stack.Children.Add(head);
            // The body sits in a non-focusable holder, so folding is one Visibility switch and the
            // holder adds no tab stop of its own.
            ContentControl hold = new ContentControl
            {
                Content = body, Focusable = false,
                Visibility = folded ? Visibility.Collapsed : Visibility.Visible
            };
            stack.Children.Add(hold);
            if (body != null)
                head.MouseLeftButtonUp += (s, e) =>
                {
                    // The bar toggles from what is shown now: a visible body folds. The new state
                    // is written to _folded under the title so the next build starts the same way,
                    // and the chevron follows.
                    bool f = hold.Visibility == Visibility.Visible;
                    _folded[key] = f;
                    hold.Visibility = f ? Visibility.Collapsed : Visibility.Visible;
                    chev.Text = f ? "▸" : "▾";
                };
            return new Border
            {
                Background = B("HnPanel"), Margin = new Thickness(0, 0, 0, 6), Child = stack
            };
        }

        /// <summary>A ledger part for the placed item: an open
        /// <see cref="LedgerGroup"/> marked in amber with a PLACED tag.</summary>
        public Border LedgerPlaced(string title, string sub, UIElement body, string subInk = null)
        {
            // Builds an ordinary LedgerGroup, which opens unless a fold is remembered under the
            // same title. It then reaches into that group's layout: the Border's StackPanel, whose
            // first child is the head bar.
            Border g = LedgerGroup(title, sub, body, false, subInk);
            try
            {
                StackPanel stack = (StackPanel)g.Child;
                DockPanel head = (DockPanel)stack.Children[0];
                head.Background = B("HnAmberGround");
                // The title is found by matching text, so a sub line with the same words as the
                // title is marked too. Docking the title left means it no longer fills the bar.
                foreach (TextBlock t in head.Children.OfType<TextBlock>())
                {
                    if (t.Text == (title ?? ""))
                    {
                        t.Foreground = B("HnAmber");
                        DockPanel.SetDock(t, Dock.Left);
                    }
                }
                Border tag = new Border
                {
                    BorderBrush = B("HnAmber"), BorderThickness = new Thickness(1),
                    Padding = new Thickness(5, 0, 5, 0), Margin = new Thickness(8, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = new TextBlock
                    {
                        Text = "PLACED", FontSize = 10, FontWeight = FontWeights.SemiBold,
                        Foreground = B("HnAmber")
                    }
                };
                DockPanel.SetDock(tag, Dock.Left);
                head.Children.Add(tag);
                // The empty Border added last takes the fill the title gave up, which keeps the
                // PLACED tag right after the title rather than stretched.
                head.Children.Add(new Border());
                // An amber 2px line closes the part under its body. A 3px amber left edge and a
                // 12px gap below set it apart from ordinary parts.
                stack.Children.Add(new Border { Height = 2, Background = B("HnAmber") });
                g.BorderBrush = B("HnAmber");
                g.BorderThickness = new Thickness(3, 0, 0, 0);
                g.Margin = new Thickness(0, 0, 0, 12);
            }
            catch (Exception ex)
            {
                // If the casts do not find that layout, the failure is passed to Fault.Note. The
                // group is still returned, with whatever marks were applied before the failure.
                Fault.Note("CardFrame — the placed part's bar was not marked", ex);
            }
            return g;
        }

        /// <summary>A head bar with a title and a right-hand sub line over a
        /// body that does not fold.</summary>
        public Border LedgerBar(string title, string sub, UIElement body)
        {
            // Built like LedgerGroup's head bar, but with no chevron, fold memory or click
            // handler. The body, when given, sits directly under the bar.
            DockPanel head = new DockPanel
            {
                Height = LedgerRowH, Background = B("HnHeader"), LastChildFill = true
            };
            TextBlock subT = new TextBlock
            {
                Text = sub ?? "", FontSize = 12, Foreground = B("HnInk2"),
                Margin = new Thickness(6, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            DockPanel.SetDock(subT, Dock.Right);
            head.Children.Add(subT);
            // The title is added last so it fills the space to the left of the sub line.
            head.Children.Add(new TextBlock
            {
                Text = title ?? "", FontSize = 13, FontWeight = FontWeights.SemiBold,
                Foreground = B("HnInk"), Margin = new Thickness(10, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            });
            StackPanel stack = new StackPanel();
            stack.Children.Add(head);
            if (body != null)
                stack.Children.Add(body);
            return new Border
            {
                Background = B("HnPanel"), Margin = new Thickness(0, 0, 0, 6), Child = stack
            };
        }

        // ====================================================================
        // THE LEDGER ROWS
        // ====================================================================

        /// <summary>A ledger row's grid: key column, value column, › column.</summary>
        private Grid LedgerGrid(double first)
        {
            // Fixed at LedgerRowH (28px) high; callers that let text wrap set Height back to NaN.
            // The columns are the given key width, the value taking the rest, and the
            // LedgerGo-wide › column.
            return new Grid
            {
                Height = LedgerRowH, Background = B("HnKeyCell"),
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = new GridLength(first) },
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                    new ColumnDefinition { Width = new GridLength(LedgerGo) }
                }
            };
        }

        /// <summary>A value in a row's cell: trimmed with an ellipsis; a
        /// number gets the number face.</summary>
        public TextBlock Words(string text, bool num = false, string ink = "HnInk")
        {
            // The ink is a brush key, "HnInk" unless one is given; num passes the block to
            // Hn.Number.
            TextBlock t = new TextBlock
            {
                Text = text ?? "", FontSize = 13, Foreground = B(ink),
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            if (num) Hn.Number(t);
            return t;
        }

        /// <summary>A ledger row: key, value and, with a <paramref name="door"/>,
        /// a › — clicking the row (except in a text box) opens the door.</summary>
        public CardRowCells LedgerRow(Panel host, string key, string label, UIElement value,
                                      Action door = null, UIElement dot = null)
        {
            Grid g = LedgerGrid(LedgerKey);
            TextBlock t = new TextBlock
            {
                Text = label ?? "", FontSize = 13, Foreground = B("HnInk2"),
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            // The label and any dot share a horizontal StackPanel, so the dot follows the label
            // directly instead of being pushed to the cell's right edge.
            StackPanel kp = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(12, 0, 4, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            kp.Children.Add(t);
            if (dot != null)
            {
                FrameworkElement dotEl = dot as FrameworkElement;
                if (dotEl != null) dotEl.Margin = new Thickness(6, 0, 0, 0);
                kp.Children.Add(dot);
            }
            g.Children.Add(kp);
            // The value is clipped to its cell, and its holder takes no focus.
            ContentControl w = new ContentControl
            {
                Content = value, Focusable = false, VerticalAlignment = VerticalAlignment.Center,
                ClipToBounds = true
            };
            Grid.SetColumn(w, 1);
            g.Children.Add(w);
            // door2 stays null without a door. Light checks it as Go to choose the lit colours.
            TextBlock door2 = null;
            if (door != null)
            {
                door2 = new TextBlock
                {
                    Text = "›", FontSize = 17, Foreground = B("HnInk3"),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, -3, 0, 0)
                };
                Grid.SetColumn(door2, 2);
                g.Children.Add(door2);
            }
            // The whole row is one Border, and its 1px top edge in the panel colour draws the gap
            // between stacked rows.
            Border row = new Border
            {
                BorderBrush = B("HnPanel"), BorderThickness = new Thickness(0, 1, 0, 0),
                Child = g, Background = B("HnKeyCell"),
                Cursor = door == null ? Cursors.Arrow : Cursors.Hand
            };
            System.Windows.Automation.AutomationProperties.SetName(row, label ?? "");
            if (door != null)
                row.MouseLeftButtonUp += (s, e) =>
                {
                    // Any cell of the row opens the door, except a box you may be typing in.
                    if (e.OriginalSource is TextBox) return;
                    // Marking the click handled keeps it from reaching the elements around the row
                    // once the door is opened.
                    e.Handled = true;
                    door();
                };
            // The grid's own background is dropped, leaving the Border's fill as the row's only
            // background.
            g.Background = null;
            host.Children.Add(row);
            // The row Border is stored as Key and no Val is set, so Light recolours only the label
            // and the › for these rows.
            CardRowCells cells = new CardRowCells { Key = row, Label = t, Go = door2 };
            if (!string.IsNullOrEmpty(key))
                Hook(key, cells);
            return cells;
        }

        /// <summary>A row with one fact and no door: a text value wraps
        /// instead of trimming, and the row grows to fit it.</summary>
        public CardRowCells LedgerFact(Panel host, string label, UIElement value)
        {
            // Only a TextBlock value is made to wrap; any other element is placed as it is.
            TextBlock vb = value as TextBlock;
            if (vb != null)
            {
                vb.TextWrapping = TextWrapping.Wrap;
                vb.TextTrimming = TextTrimming.None;
                vb.Margin = new Thickness(0, 3, 6, 3);
            }
            // The row goes through LedgerRow with no key and no door, so it never lights and has
            // no ›.
            CardRowCells c = LedgerRow(host, null, label, value, null);
            // The row's child is the grid LedgerRow built. Setting its height from the fixed 28px
            // to NaN, with a 24px floor, lets wrapped text grow the row.
            Grid kg = c.Key.Child as Grid;
            if (kg != null)
            {
                kg.Height = double.NaN;
                kg.MinHeight = LedgerFactH;
            }
            return c;
        }

        /// <summary>A note line in the ledger's value column, amber or grey;
        /// it may wrap.</summary>
        public Border LedgerNote(Panel host, string key, string text, bool amber)
        {
            Grid g = LedgerGrid(LedgerKey);
            g.Height = double.NaN;          // a note may wrap; the ledger floor still holds
            g.MinHeight = 20;
            g.Background = null;
            TextBlock t = new TextBlock
            {
                Text = text ?? "", FontSize = 12,
                Foreground = amber ? B("HnAmber") : B("HnInk2"),
                VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 2, 0, 2),
                ToolTip = text
            };
            // FontWeight is reset after Hn.Number so the note keeps the normal weight.
            Hn.Number(t);
            t.FontWeight = FontWeights.Normal;
            Grid.SetColumn(t, 1);
            g.Children.Add(t);
            Border b = new Border { Background = B("HnKeyCell"), Child = g };
            host.Children.Add(b);
            // A keyed note lights that key on hover but is not registered, so Light does not
            // recolour the note itself.
            if (!string.IsNullOrEmpty(key))
                b.MouseEnter += (o, e) => { if (_lit != key) Light(key); };
            return b;
        }

        /// <summary>A line of wrapping words in the ledger's value column,
        /// with no key and no door.</summary>
        public Border LedgerText(Panel host, string text)
        {
            // Uses the same three columns as LedgerGrid, built here without a fixed height so the
            // text can wrap. The words sit in the value column only.
            Grid g = new Grid { Background = null };
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(LedgerKey) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(LedgerGo) });
            TextBlock t = new TextBlock
            {
                Text = text ?? "", FontSize = 12, Foreground = B("HnInk2"),
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 6)
            };
            Grid.SetColumn(t, 1);
            g.Children.Add(t);
            Border b = new Border
            {
                Background = B("HnKeyCell"), BorderBrush = B("HnPanel"),
                BorderThickness = new Thickness(0, 1, 0, 0),
                Child = g
            };
            host.Children.Add(b);
            return b;
        }

        /// <summary>A pickable row: two cells and a ✓ when on. Clicking it
        /// (except in a text box) picks it.</summary>
        public Border PickRow(Panel host, UIElement first, UIElement second, bool on,
                              Action pick, double firstWidth = 150)
        {
            // The first column defaults to 150px, wider than the ledger key column, and the grid
            // keeps LedgerGrid's fixed 28px height.
            Grid g = LedgerGrid(firstWidth);
            g.Background = null;
            ContentControl term = new ContentControl
            {
                Content = first, Focusable = false, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(12, 0, 0, 0)
            };
            g.Children.Add(term);
            ContentControl def = new ContentControl
            {
                Content = second, Focusable = false, VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(def, 1);
            g.Children.Add(def);
            // The tick column is always present; an unpicked row leaves it blank so both kinds
            // line up.
            TextBlock tick = new TextBlock
            {
                Text = on ? "✓" : "", FontSize = 15, Foreground = B("HnSelInk"),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(tick, 2);
            g.Children.Add(tick);
            // A picked row gets a full selection border, while the others keep only the 1px top
            // divider.
            Border row = new Border
            {
                Child = g,
                Background = on ? B("HnSel") : B("HnKeyCell"),
                BorderBrush = on ? B("HnSelEdge") : B("HnPanel"),
                BorderThickness = on ? new Thickness(1) : new Thickness(0, 1, 0, 0),
                Cursor = pick == null ? Cursors.Arrow : Cursors.Hand
            };
            if (pick != null)
            {
                row.MouseLeftButtonUp += (s, e) =>
                {
                    // A click whose original source is a TextBox is left alone, so a box inside
                    // the row can be typed in without picking.
                    if (e.OriginalSource is TextBox) return;
                    e.Handled = true;
                    pick();
                };
                // Hover colours apply only to unpicked rows, so a picked row keeps its selection
                // fill. With no pick action there is no hover change either.
                if (!on)
                {
                    row.MouseEnter += (s, e) => row.Background = B("HnRowHot");
                    row.MouseLeave += (s, e) => row.Background = B("HnKeyCell");
                }
            }
            host.Children.Add(row);
            return row;
        }

        /// <summary>A break-out page's back strip: a back link, the word for
        /// the page you're on, and a quiet line on the right.</summary>
        public DockPanel CrumbBar(string word, string right, Action back)
        {
            // Uses the default back link, "‹ This Variant".
            return CrumbBar(word, right, back, "‹ This Variant");
        }
        /// <summary>With the back link named for the card you came from.</summary>
        public DockPanel CrumbBar(string backWord, string word, string right, Action back)
        {
            // A null backWord keeps the default link; otherwise it gets a "‹ " prefix, so "Oak"
            // gives "‹ Oak". The back word comes first here and the action is the fourth argument.
            return CrumbBar(word, right, back,
                backWord == null ? "‹ This Variant" : "‹ " + backWord);
        }

        /// <summary>The strip itself, 30px high: the back link and the word
        /// docked left, the right-hand line filling the rest, right-aligned.</summary>
        public DockPanel CrumbBar(string word, string right, Action back, string backWords)
        {
            DockPanel dk = new DockPanel
            {
                Height = 30, LastChildFill = true, Margin = new Thickness(6, 0, 6, 0)
            };
            // A null backWords falls back to the default link text here as well.
            TextBlock backT = new TextBlock
            {
                Text = backWords ?? "‹ This Variant", FontSize = 13, Foreground = B("HnLit"),
                VerticalAlignment = VerticalAlignment.Center, Cursor = Cursors.Hand,
                Margin = new Thickness(0, 0, 12, 0)
            };
            System.Windows.Automation.AutomationProperties.SetName(backT, backWords ?? "‹ This Variant");
            // The click is handled on mouse-up so it does not reach the strip's container; with no
            // back action nothing else happens.
            backT.MouseLeftButtonUp += (s, e) => { e.Handled = true; if (back != null) back(); };
            DockPanel.SetDock(backT, Dock.Left);
            dk.Children.Add(backT);
            TextBlock wordT = new TextBlock
            {
                Text = word ?? "", FontSize = 13, FontWeight = FontWeights.SemiBold,
                Foreground = B("HnInk"), VerticalAlignment = VerticalAlignment.Center
            };
            DockPanel.SetDock(wordT, Dock.Left);
            dk.Children.Add(wordT);
            right = right ?? "";
            TextBlock rt = new TextBlock
            {
                Text = right, FontSize = 12, Foreground = B("HnInk2"),
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(12, 0, 0, 0)
            };
            // Right alignment inside the filling block puts the line at the strip's right edge
            // while it still trims when space runs short.
            rt.TextAlignment = TextAlignment.Right;
            dk.Children.Add(rt); // last: receives the remaining width
            return dk;
        }

        /// <summary>Whether a label is one of the words never shown on a card.</summary>
        public static bool Refused(string label)
        {
            // Comparison ignores case and outer spaces. A label equal to a refused word, or
            // starting with one followed by a space, is refused. Example: "layer name" and " Plot
            // Style " are refused, while "Layers" and "Print Looks" are not, since no space
            // follows the word.
            string l = (label ?? "").Trim();
            return NeverOnACard.Any(w => string.Equals(l, w, StringComparison.OrdinalIgnoreCase)
                                      || l.StartsWith(w + " ", StringComparison.OrdinalIgnoreCase));
        }
    }
}
