/*
 * Builds the small pieces of a plant card window: a sun icon, a twelve-month bloom bar, labelled
 * strips of icons, colour swatches and ticks, warning or plain chips, drought and yes/no cells, a
 * four-season bar, and composite texts for aroma, bark, roots and remarks. Most builders return
 * null when their field is blank. Strip drops null items and returns null when none are left, and
 * WithStrip then shows the main element alone, so empty data leaves no empty frames. EditAt opens
 * the editor modally and, after a save, reloads the card and uses BackToBox to scroll back to the
 * edited box once layout has run.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using LandscapeSuite.Core;
using LandscapeSuite.Data;

namespace LandscapeSuite.UI
{
    public partial class PlantCardWindow : Window
    {
        /// <summary>
        /// Chooses one of three drawings from the start of the lowercased word: "full sun" gives
        /// eight rays and a filled disc, "full shade" gives no rays, a hollow disc and an extra
        /// filled shape, and anything else (e.g. "partial sun") gives four rays and a half-filled
        /// disc.
        /// </summary>
        UIElement Sun(string word)
        {
            Brush amber = B("HnAmber");
            // Lowercasing makes the match case-insensitive, so "Full Sun to part shade" still
            // counts as full sun.
            string w = word.ToLowerInvariant();
            Grid g = new Grid { Width = 24, Height = 24, VerticalAlignment = VerticalAlignment.Center };
            bool full = w.StartsWith("full sun");
            bool shade = w.StartsWith("full shade");
            // Eight segments on the 24×24 grid: four along the axes through the centre (12,12) and
            // four along the diagonals.
            string rays = "M12,2 L12,5 M12,19 L12,22 M2,12 L5,12 M19,12 L22,12 M4.9,4.9 L7,7 M17,17 L19.1,19.1 M4.9,19.1 L7,17 M17,7 L19.1,4.9";
            if (!shade)
            {
                // The partial path keeps only the top ray and the three rays whose outer ends lie
                // at x ≥ 17, so the rays sit on the top and right.
                g.Children.Add(Shape(full ? rays : "M12,2 L12,5 M19,12 L22,12 M17,17 L19.1,19.1 M17,7 L19.1,4.9", null, amber, 1.6));
            }
            // A 9-wide disc centred in the 24-wide grid has radius 4.5 about (12,12), the same
            // circle the half-disc path below traces.
            g.Children.Add(new Ellipse
            {
                Width = 9,
                Height = 9,
                Stroke = amber,
                StrokeThickness = 1.4,
                Fill = full ? amber : null,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            });
            // The arc goes from (12,7.5) to (12,16.5) with radius 4.5 and sweep flag 1, which
            // covers the right half of the disc. Z closes it along the vertical diameter.
            if (!full && !shade)
            {
                g.Children.Add(Shape("M12,7.5 A4.5,4.5 0 0 1 12,16.5 Z", amber, null, 0));
            }
            if (shade)
            {
                g.Children.Add(Shape("M6,14 Q9,8 13,10 Q18,8 19,14 Z", B("HnInk3"), null, 0));
            }
            return g;
        }

        /// <summary>
        /// Twelve equal star columns, one cell per month, with month 1 in column 0. Numbers outside
        /// 1–12 in the set have no cell, and an empty set leaves all twelve cells unlit.
        /// </summary>
        UIElement Bloom(HashSet<int> months)
        {
            Grid g = new Grid();
            for (int i = 0; i < 12; i++)
            {
                // Equal star widths keep every month the same width whatever the window width.
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            }
            for (int month = 1; month <= 12; month++)
            {
                bool on = months.Contains(month);
                // Inner sides get 1.5 each, so neighbouring cells are 3 apart, while January and
                // December sit flush with the outer edges.
                Border cell = new Border
                {
                    Height = 22,
                    Margin = new Thickness(month == 1 ? 0 : 1.5, 0, month == 12 ? 0 : 1.5, 0),
                    Background = on ? B("HnAmber") : B("HnSunken"),
                    BorderBrush = on ? B("HnAmber") : B("HnEdge"),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(2),
                    Child = new TextBlock
                    {
                        Text = month.ToString(),
                        FontSize = 11,
                        FontWeight = on ? FontWeights.SemiBold : FontWeights.Normal,
                        Foreground = on ? new SolidColorBrush(Color.FromRgb(30, 30, 30)) : B("HnInk3"),
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center
                    }
                };
                // Months are 1-based and grid columns 0-based, hence month - 1.
                Grid.SetColumn(cell, month - 1);
                g.Children.Add(cell);
            }
            return g;
        }

        /// <summary>
        /// Opens the editor at its start, with no section, row or box to return to.
        /// </summary>
        void Edit_Click(object sender, RoutedEventArgs e)
        {
            EditAt(null, null, null);
        }

        /// <summary>
        /// Opens the editor as a dialog. When section is given it also passes row so the editor
        /// starts there. When box is given, the card scrolls back to that box after a save. Any
        /// exception while building, showing or applying the edit is noted and shown in the footer
        /// with an amber dot instead of propagating.
        /// </summary>
        void EditAt(string section, string row, string box)
        {
            try
            {
                // Tier.Unknown uses the two-argument constructor. Every other tier passes true and
                // later sets CodeShown.
                PlantEditWindow editor = _tier == Tier.Unknown
                    ? new PlantEditWindow(_cats, _def)
                    : new PlantEditWindow(_cats, _def, true);
                if (section != null) editor.StartAt(section, row);
                if (_tier != Tier.Unknown) editor.CodeShown = ProjectCodeNow();
                // ShowDialog returns bool?, so only an explicit true counts as a save. A cancelled
                // or closed dialog changes nothing.
                if (editor.ShowDialog() == true)
                {
                    // A null Result keeps the previous definition rather than clearing it.
                    _def = editor.Result ?? _def;
                    Reload();
                    SyncTakeDoor();
                    // BackToBox only queues its scroll, so it runs after Reload and SyncTakeDoor
                    // have finished and layout has been processed.
                    if (box != null) BackToBox(box);
                    // The footer reads "Saved", then " · " and the box title through TitleCase.Of
                    // when a box was given, then the amber note for any tier other than Unknown.
                    FootLine.Text = "Saved"
                        + (box != null ? " · " + TitleCase.Of(box) : "")
                        + (_tier == Tier.Unknown ? "" : " · amber is this project's own");
                    StateDot.Fill = B("HnOk");
                    // Listeners receive the new definition. The null check skips the call when
                    // nobody is subscribed.
                    if (Saved != null) Saved(_def);
                }
            }
            catch (Exception ex)
            {
                // The editor's failure text goes to the footer as well, so the user sees why
                // nothing opened.
                Fault.Note("PlantCardWindow — the edit window", ex);
                FootLine.Text = "The edit window could not open — " + ex.Message;
                StateDot.Fill = B("HnAmber");
            }
        }

        /// <summary>
        /// Maps a box title (compared in lowercase, with null treated as "") to a pair of section
        /// and row keys. A null row means the section alone is known, and an unknown title yields
        /// null. Several titles share a target; for example, "sizes" and "plant size and habit"
        /// both map to size/install_height_m.
        /// </summary>
        static string[] EditTarget(string title)
        {
            switch ((title ?? "").ToLowerInvariant())
            {
                case "sizes": return new[] { "size", "install_height_m" };
                case "plant size and habit": return new[] { "size", "install_height_m" };
                case "names": return new[] { "identity", "genus" };
                case "design use": return new[] { "uses", "design_use" };
                // Titles covering several fields at once get only a section, with no single row.
                case "tolerances": return new[] { "uses", null };
                case "roots": return new[] { "size", "roots" };
                case "genus": return new[] { "identity", "genus" };
                case "species": return new[] { "identity", "species" };
                case "common name": return new[] { "identity", "common_name" };
                case "arabic name": return new[] { "identity", "arabic_name" };
                case "habitat": return new[] { "grow", "habitat" };
                case "soil": return new[] { "grow", "soil" };
                case "water · wind · sun": return new[] { "grow", null };
                case "form": return new[] { "looks", "form" };
                case "foliage": return new[] { "looks", "foliage" };
                case "flowers": return new[] { "looks", null };
                case "fruits and propagation": return new[] { "looks", null };
                case "bloom": return new[] { "looks", null };
                case "aroma": return new[] { "looks", "aroma" };
                case "bark and trunk": return new[] { "looks", "bark_trunk" };
                case "design use and value": return new[] { "uses", "design_use" };
                case "salinity · drought · frost · heat · pollution": return new[] { "uses", null };
                case "remarks": return new[] { "uses", "remarks" };
                // Unknown titles return null rather than a pair, so callers must check before
                // indexing.
                default: return null;
            }
        }

        /// <summary>
        /// Deferred at DispatcherPriority.Loaded, which runs after pending layout and render work,
        /// so the box has a real position when it is measured. A missing or hidden box leaves the
        /// scroll where it is. Errors are noted here because this runs outside EditAt's try block.
        /// </summary>
        void BackToBox(string title)
        {
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
            {
                try
                {
                    Border box;
                    if (_boxes.TryGetValue(title, out box) && box.IsVisible)
                    {
                        // The box's top-left is taken relative to Host. Subtracting 8 leaves a
                        // little space above it, and Math.Max keeps the offset at 0 or more: Y = 5
                        // scrolls to 0, and Y = 200 scrolls to 192.
                        Point at = box.TranslatePoint(new Point(0, 0), Host);
                        CardScroll.ScrollToVerticalOffset(Math.Max(0, at.Y - 8));
                    }
                }
                catch (Exception ex)
                {
                    Fault.Note("PlantCardWindow — back to the box", ex);
                }
            }));
        }

        /// <summary>
        /// Every field read through A is P with the "aub_" prefix added, e.g. A("Pests") reads
        /// "aub_Pests".
        /// </summary>
        string A(string field)
        {
            return P("aub_" + field);
        }

        /// <summary>
        /// A null strip returns main unchanged, so blocks without strip data get no extra wrapper.
        /// </summary>
        UIElement WithStrip(UIElement main, UIElement strip)
        {
            if (strip == null) return main;
            return new StackPanel { Children = { main, strip } };
        }

        /// <summary>
        /// A blank word yields null, which Strip skips, so empty fields never show an orphan label.
        /// </summary>
        StripItem Item(string label, string word)
        {
            if (string.IsNullOrWhiteSpace(word)) return null;
            return new StripItem { Label = label, Value = Small(word) };
        }

        /// <summary>
        /// The group and words go to PlantIcons.For at size 26, and the same words are also shown
        /// as text after the icons.
        /// </summary>
        StripItem Item(string label, string group, string words)
        {
            if (string.IsNullOrWhiteSpace(words)) return null;
            return new StripItem { Label = label, Icons = PlantIcons.For(group, words, 26), Value = Small(words) };
        }

        TextBlock Small(string s)
        {
            return new TextBlock
            {
                Text = s,
                FontSize = 11,
                Foreground = B("HnInk2"),
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap
            };
        }

        /// <summary>
        /// Each non-null item becomes one cell: a title-cased label, then any icons, then its
        /// value. If every item is null, it returns null so WithStrip omits the strip entirely. The
        /// border's margins of -8 at the sides and -6 at the bottom extend it beyond its slot,
        /// while its 8-wide padding keeps the content inset.
        /// </summary>
        UIElement Strip(params StripItem[] items)
        {
            WrapPanel wrap = new WrapPanel { Orientation = Orientation.Horizontal };
            int shown = 0;
            foreach (StripItem item in items)
            {
                if (item == null) continue;
                StackPanel cell = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 14, 2) };
                cell.Children.Add(new TextBlock
                {
                    Text = TitleCase.Of(item.Label),
                    FontSize = 10,
                    Foreground = B("HnInk3"),
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 6, 0)
                });
                if (item.Icons != null)
                {
                    foreach (Image icon in item.Icons)
                    {
                        // Icons are adjusted in place before being added, so each Image from an
                        // item can appear in only this one cell.
                        icon.Margin = new Thickness(0, 0, 4, 0);
                        icon.VerticalAlignment = VerticalAlignment.Center;
                        cell.Children.Add(icon);
                    }
                }
                if (item.Value != null) cell.Children.Add(item.Value);
                wrap.Children.Add(cell);
                shown++;
            }
            // Zero shown items means every argument was null.
            if (shown == 0) return null;
            return new Border
            {
                Background = B("HnSunken"),
                BorderBrush = B("HnRowLine"),
                BorderThickness = new Thickness(0, 1, 0, 0),
                Padding = new Thickness(8, 4, 8, 4),
                Margin = new Thickness(-8, 6, -8, -6),
                Child = wrap
            };
        }

        /// <summary>
        /// Splits the words into names and draws a 13-pixel circle for each name that
        /// PlantOwnColour.HexOf knows. Unknown names get no circle but still appear in the text
        /// line, which is built from the whole words string. An empty split returns null.
        /// ColorConverter throws on a hex string it cannot parse.
        /// </summary>
        UIElement Swatches(string words, string kind)
        {
            List<string> names = PlantFields.Split(words);
            if (names.Count == 0) return null;
            StackPanel row = new StackPanel { Orientation = Orientation.Horizontal };
            foreach (string name in names)
            {
                string hex = PlantOwnColour.HexOf(kind, name);
                if (hex == null) continue;
                row.Children.Add(new Ellipse
                {
                    Width = 13,
                    Height = 13,
                    Margin = new Thickness(0, 0, 3, 0),
                    ToolTip = PlantOwnColour.NameOf(name),
                    Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)),
                    Stroke = new SolidColorBrush(Color.FromRgb(17, 17, 17)),
                    StrokeThickness = 1
                });
            }
            TextBlock text = Small(PlantOwnColour.Names(words));
            text.Margin = new Thickness(3, 0, 0, 0);
            row.Children.Add(text);
            return row;
        }

        /// <summary>
        /// Shows the current colours, and when turn is non-blank and differs from words ignoring
        /// case, adds an arrow and the turn colours, e.g. "Green" → "Red". An equal or blank turn
        /// shows the current colours alone.
        /// </summary>
        StripItem Colours(string label, string words, string kind, string turn)
        {
            if (string.IsNullOrWhiteSpace(words)) return null;
            UIElement now = Swatches(words, kind);
            if (!string.IsNullOrWhiteSpace(turn) && !string.Equals(turn, words, StringComparison.OrdinalIgnoreCase))
            {
                StackPanel both = new StackPanel { Orientation = Orientation.Horizontal };
                both.Children.Add(now);
                TextBlock arrow = Small("→");
                arrow.Margin = new Thickness(6, 0, 6, 0);
                both.Children.Add(arrow);
                both.Children.Add(Swatches(turn, kind));
                return new StripItem { Label = label, Value = both };
            }
            return new StripItem { Label = label, Value = now };
        }

        /// <summary>
        /// Only the exact strings "Yes" and "No" produce a mark. Any other value, including "yes"
        /// or blank, gives null and the item is dropped.
        /// </summary>
        StripItem Tick(string label, string yesNo)
        {
            if (yesNo != "Yes" && yesNo != "No") return null;
            TextBlock mark = new TextBlock
            {
                Text = yesNo == "Yes" ? "✓" : "—",
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = yesNo == "Yes" ? B("HnOk") : B("HnInkOff")
            };
            return new StripItem { Label = label, Value = mark };
        }

        /// <summary>
        /// Blank words are skipped and the rest are trimmed. With warn set, the chips get an amber
        /// border and text. It returns null when no chip was made, so callers can fall back to
        /// plain text.
        /// </summary>
        UIElement Chips(IEnumerable<string> words, bool warn)
        {
            WrapPanel wrap = new WrapPanel { Orientation = Orientation.Horizontal };
            int shown = 0;
            foreach (string word in words)
            {
                if (string.IsNullOrWhiteSpace(word)) continue;
                wrap.Children.Add(new Border
                {
                    Height = 18,
                    Padding = new Thickness(7, 0, 7, 0),
                    Margin = new Thickness(0, 2, 4, 2),
                    CornerRadius = new CornerRadius(2),
                    Background = B("HnSunken"),
                    BorderBrush = warn ? B("HnAmber") : B("HnEdge2"),
                    BorderThickness = new Thickness(1),
                    Child = new TextBlock
                    {
                        Text = word.Trim(),
                        FontSize = 10.5,
                        Foreground = warn ? B("HnAmber") : B("HnInk2"),
                        VerticalAlignment = VerticalAlignment.Center
                    }
                });
                shown++;
            }
            return shown != 0 ? wrap : null;
        }

        UIElement UsesStrip()
        {
            // A null chips panel means no usable usage words, so no strip is built.
            UIElement chips = Chips(PlantFields.Split(A("Usages")), false);
            if (chips == null) return null;
            return Strip(new StripItem { Label = "Landscape use", Value = chips });
        }

        /// <summary>
        /// Nine leaf items. The first five carry an icon group, colour compares the growing-season
        /// colours with A("ChanginSeasonColors"), and the rest are plain text. Only non-blank
        /// fields appear, and the strip is null if all are blank.
        /// </summary>
        UIElement LeafStrip()
        {
            return Strip(
                Item("shape", "lshape", A("LeafShape")),
                Item("margin", "lmargin", A("LeafMargins")),
                Item("venation", "lven", A("LeafVenation")),
                Item("arrangement", "larr", A("LeafArrangement")),
                Item("type", "ltype", A("LeafType")),
                Colours("colour", A("GrowingSeasonColors"), "leaf", A("ChanginSeasonColors")),
                Item("texture", A("LeafTextures")),
                Item("length", Cm(A("LeafLength"))),
                Item("scent", A("LeafScent")));
        }

        /// <summary>
        /// The scent item merges two separate fields through PlantFields.Join, and showiness
        /// appears only as a Yes/No tick.
        /// </summary>
        UIElement FlowerStrip()
        {
            return Strip(
                Colours("colour", A("FlowerColors"), "flower", null),
                Item("time", A("FlowerSeasons")),
                Item("size", Cm(A("FlowerSizeRange"))),
                Item("type", A("FlowerType")),
                Item("scent", PlantFields.Join(new[] { A("FlowerScent"), A("FlowerScents") })),
                Tick("showy", A("FlowerShowiness")));
        }

        /// <summary>
        /// Fruit colours have no season change, so turn is null and only the current swatches show.
        /// </summary>
        UIElement FruitStrip()
        {
            return Strip(
                Colours("colour", A("FruitColors"), "fruit", null),
                Item("time", A("FruitSeasons")),
                Item("type", A("FruitType")),
                Item("size", Cm(A("FruitSizeRanges"))),
                Tick("showy", A("FruitShowiness")),
                Item("edible", A("EdibleParts")),
                Item("propagation", A("Propagations")));
        }

        /// <summary>
        /// Soil type gets icons from the "soil" group. pH is plain text.
        /// </summary>
        UIElement SoilStrip()
        {
            return Strip(
                Item("type", "soil", A("RequiredSoil")),
                Item("pH", A("RequiredSoilPh")));
        }

        /// <summary>
        /// Appends " cm" unless "cm" already occurs anywhere, ignoring case: "3-5" becomes "3-5 cm"
        /// and "3-5 CM" stays as is. Blank input is returned untouched so Item still drops it.
        /// </summary>
        static string Cm(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return s;
            if (s.IndexOf("cm", StringComparison.OrdinalIgnoreCase) < 0) return s + " cm";
            return s;
        }

        /// <summary>
        /// Returns null when both the synonym and the varieties are empty. Otherwise one wrapped
        /// line, e.g. "syn. X   ·   varieties Y". The top margin of -4 pulls it up toward the
        /// element above.
        /// </summary>
        UIElement SynLine()
        {
            string synonym = P("synonym");
            string varieties = A("Varieties");
            if (synonym.Length == 0 && varieties.Length == 0) return null;
            TextBlock line = new TextBlock
            {
                FontSize = 11,
                Foreground = B("HnInk3"),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(2, -4, 0, 8)
            };
            if (synonym.Length > 0)
            {
                line.Inlines.Add(new Run("syn. ") { FontWeight = FontWeights.SemiBold, Foreground = B("HnInk2") });
                line.Inlines.Add(new Run(synonym) { FontFamily = new FontFamily("Consolas"), Foreground = B("HnInk2") });
            }
            if (varieties.Length > 0)
            {
                // The separator appears only when both parts are present.
                if (synonym.Length > 0) line.Inlines.Add(new Run("   ·   "));
                line.Inlines.Add(new Run("varieties ") { FontWeight = FontWeights.SemiBold, Foreground = B("HnInk2") });
                line.Inlines.Add(new Run(varieties));
            }
            return line;
        }

        /// <summary>
        /// Label on top, a centred icon row fixed at 36 high, then the value as a wrapped caption.
        /// With no icons, the row holds a dash when the value is blank and an empty text otherwise.
        /// MinHeight 14 keeps the caption line's space even when it is empty.
        /// </summary>
        UIElement PictoIcons(string label, string value, string group)
        {
            StackPanel cell = new StackPanel();
            cell.Children.Add(Label(label));
            StackPanel row = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                Height = 36
            };
            List<Image> icons = PlantIcons.For(group, value, 30);
            foreach (Image icon in icons)
            {
                icon.Margin = new Thickness(3, 0, 3, 0);
                icon.VerticalAlignment = VerticalAlignment.Center;
                row.Children.Add(icon);
            }
            if (icons.Count == 0)
            {
                row.Children.Add(new TextBlock
                {
                    Text = string.IsNullOrWhiteSpace(value) ? "—" : "",
                    Foreground = B("HnInkOff"),
                    VerticalAlignment = VerticalAlignment.Center
                });
            }
            cell.Children.Add(row);
            cell.Children.Add(new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(value) ? "" : value,
                FontSize = 11,
                Foreground = B("HnInk2"),
                HorizontalAlignment = HorizontalAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center,
                MinHeight = 14,
                Margin = new Thickness(0, 3, 0, 0)
            });
            return cell;
        }

        /// <summary>
        /// The word is trimmed and lowercased. "tolerant" or "h. tolerance" gives a green ✓,
        /// "intolerant" or "l. tolerance" gives ✕, any other non-blank word gives ≈ in amber, and
        /// blank gives a dash. For example, "Moderate" shows ≈ with the caption "moderate".
        /// </summary>
        UIElement DroughtCell(string word)
        {
            string w = (word ?? "").Trim().ToLowerInvariant();
            bool tolerant = w == "tolerant" || w == "h. tolerance";
            bool intolerant = w == "intolerant" || w == "l. tolerance";
            bool between = w.Length > 0 && !tolerant && !intolerant;
            return new StackPanel
            {
                Children =
                {
                    Label("Drought"),
                    new TextBlock
                    {
                        Text = tolerant ? "✓" : intolerant ? "✕" : between ? "≈" : "—",
                        FontSize = 14,
                        Height = 36,
                        Foreground = tolerant ? B("HnOk") : intolerant ? B("HnDelta") : between ? B("HnAmber") : B("HnInkOff"),
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                        Padding = new Thickness(0, 9, 0, 0)
                    },
                    new TextBlock
                    {
                        Text = w.Length > 0 ? w : "—",
                        FontSize = 11,
                        Foreground = w.Length > 0 ? B("HnInk2") : B("HnInkOff"),
                        HorizontalAlignment = HorizontalAlignment.Center,
                        TextWrapping = TextWrapping.Wrap,
                        TextAlignment = TextAlignment.Center,
                        MinHeight = 14,
                        Margin = new Thickness(0, 3, 0, 0)
                    }
                }
            };
        }

        /// <summary>
        /// Exact "Yes" shows ✓ with yesWord, exact "No" shows ✕ with noWord, and anything else
        /// shows a dash in both lines.
        /// </summary>
        UIElement YesNo(string label, string yesNo, string yesWord, string noWord)
        {
            StackPanel cell = new StackPanel { Children = { Label(label) } };
            bool yes = yesNo == "Yes";
            bool no = yesNo == "No";
            cell.Children.Add(new TextBlock
            {
                Text = yes ? "✓" : no ? "✕" : "—",
                FontSize = 14,
                Height = 36,
                Foreground = yes ? B("HnOk") : no ? B("HnDelta") : B("HnInkOff"),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Padding = new Thickness(0, 9, 0, 0)
            });
            cell.Children.Add(new TextBlock
            {
                Text = yes ? yesWord : no ? noWord : "—",
                FontSize = 11,
                Foreground = yes || no ? B("HnInk2") : B("HnInkOff"),
                HorizontalAlignment = HorizontalAlignment.Center,
                MinHeight = 14,
                Margin = new Thickness(0, 3, 0, 0)
            });
            return cell;
        }

        /// <summary>
        /// n equal star columns. With n = 0 the grid has none.
        /// </summary>
        Grid ColsN(int n)
        {
            Grid g = new Grid();
            for (int i = 0; i < n; i++)
            {
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            }
            return g;
        }

        /// <summary>
        /// Draws a right divider on every column but the last: with n = 3, columns 0 and 1 get one
        /// and column 2 does not. n must match the count given to ColsN.
        /// </summary>
        void PutN(Grid g, int col, int n, UIElement e)
        {
            Border cell = new Border
            {
                BorderBrush = B("HnRowLine"),
                BorderThickness = new Thickness(0, 0, col < n - 1 ? 1 : 0, 0),
                Padding = new Thickness(4, 2, 4, 2),
                Child = e
            };
            Grid.SetColumn(cell, col);
            g.Children.Add(cell);
        }

        /// <summary>
        /// Four fixed cells, Spring to Winter. A cell is lit when a split token equals its name,
        /// ignoring case, so "Autumn" does not light Fall and other tokens are ignored.
        /// </summary>
        UIElement Seasons(string words)
        {
            HashSet<string> on = new HashSet<string>(PlantFields.Split(words), StringComparer.OrdinalIgnoreCase);
            Grid g = ColsN(4);
            string[] names = { "Spring", "Summer", "Fall", "Winter" };
            for (int i = 0; i < 4; i++)
            {
                bool lit = on.Contains(names[i]);
                Border cell = new Border
                {
                    Height = 18,
                    Margin = new Thickness(i == 0 ? 0 : 1.5, 4, i == 3 ? 0 : 1.5, 0),
                    Background = B("HnSunken"),
                    BorderBrush = lit ? B("HnAmber") : B("HnEdge"),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(2),
                    Child = new TextBlock
                    {
                        Text = names[i],
                        FontSize = 10.5,
                        Foreground = lit ? B("HnInk") : B("HnInkOff"),
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center
                    }
                };
                Grid.SetColumn(cell, i);
                g.Children.Add(cell);
            }
            return g;
        }

        /// <summary>
        /// The project's own aroma text wins when present. It is also used when both single scent
        /// fields are blank. Otherwise it builds "flower …" and "leaf …" lines from the joined
        /// scent fields.
        /// </summary>
        UIElement AromaText()
        {
            if (P("aroma").Length > 0 || (A("FlowerScent").Length == 0 && A("LeafScent").Length == 0))
                return T("aroma");
            TextBlock tb = new TextBlock
            {
                FontSize = 12,
                Foreground = B("HnInk"),
                TextWrapping = TextWrapping.Wrap,
                LineHeight = 16
            };
            Action<string, string> add = (key, value) =>
            {
                // Empty values are skipped. A line break goes before every line except the first,
                // so there is never a leading blank line.
                if (value.Length == 0) return;
                if (tb.Inlines.Count > 0) tb.Inlines.Add(new LineBreak());
                tb.Inlines.Add(new Run(key + " ") { FontWeight = FontWeights.SemiBold, Foreground = B("HnInk2") });
                tb.Inlines.Add(new Run(value));
            };
            add("flower", PlantFields.Join(new[] { A("FlowerScent"), A("FlowerScents") }));
            add("leaf", PlantFields.Join(new[] { A("LeafScent"), A("LeafScents") }));
            return tb;
        }

        /// <summary>
        /// Own bark text first. Otherwise it joins the trunk values with " · ", adding "crownshaft"
        /// or "no crownshaft" only for exact "Yes" or "No", e.g. "Smooth · Single · crownshaft".
        /// With nothing found it falls back to T("bark_trunk").
        /// </summary>
        UIElement BarkText()
        {
            if (P("bark_trunk").Length > 0) return T("bark_trunk");
            List<string> parts = new List<string>();
            if (A("TrunkEstheticValues").Length > 0) parts.Add(A("TrunkEstheticValues"));
            if (A("TrunkNumbers").Length > 0) parts.Add(A("TrunkNumbers"));
            if (A("TrunkHasCrownshaft") == "Yes") parts.Add("crownshaft");
            else if (A("TrunkHasCrownshaft") == "No") parts.Add("no crownshaft");
            if (A("TrunkBreakage").Length > 0) parts.Add(A("TrunkBreakage"));
            if (parts.Count != 0) return Text(string.Join(" · ", parts.ToArray()));
            return T("bark_trunk");
        }

        /// <summary>
        /// Without surface rooting, only the own roots text is returned. With it, the own text is
        /// included only when P("roots") is non-empty, and the top margin of 3 separates the two
        /// lines only in that case.
        /// </summary>
        UIElement RootsText()
        {
            TextBlock own = T("roots");
            string surface = A("SurfaceRooting");
            if (surface.Length == 0) return own;
            StackPanel panel = new StackPanel();
            if (P("roots").Length > 0) panel.Children.Add(own);
            panel.Children.Add(new TextBlock
            {
                Text = "surface rooting: " + surface,
                FontSize = 11,
                Foreground = B("HnInk3"),
                Margin = new Thickness(0, P("roots").Length > 0 ? 3 : 0, 0, 0)
            });
            return panel;
        }

        /// <summary>
        /// Collects pest, disease and pruning notes, plus flags for exact "Yes" values, as amber
        /// warning chips. With no notes it shows the own remarks text alone. With both, the remarks
        /// come first and the chips sit 6 below them.
        /// </summary>
        UIElement RemarksText()
        {
            List<string> notes = new List<string>();
            if (A("Pests").Length > 0) notes.Add("Pests: " + A("Pests"));
            if (A("Diseases").Length > 0) notes.Add("Diseases: " + A("Diseases"));
            if (A("PruningRequirement").Length > 0) notes.Add("Pruning: " + A("PruningRequirement"));
            if (A("Toxicity") == "Yes") notes.Add("Toxic");
            if (A("InvasivePotential") == "Yes") notes.Add("Invasive");
            if (A("Littering") == "Yes") notes.Add("Litters");
            UIElement chips = Chips(notes, true);
            if (chips == null) return T("remarks");
            StackPanel panel = new StackPanel();
            if (P("remarks").Length > 0)
            {
                panel.Children.Add(T("remarks"));
                ((FrameworkElement)chips).Margin = new Thickness(0, 6, 0, 0);
            }
            panel.Children.Add(chips);
            return panel;
        }

        /// <summary>
        /// Groups months into seasons: March–May is Spring, June–August Summer, September–November
        /// Fall, and December–February Winter. Output is always in the order Spring, Summer, Fall,
        /// Winter, so {1, 4, 5} gives "Spring, Winter". An empty set gives "".
        /// </summary>
        static string SeasonsOfMonths(HashSet<int> months)
        {
            List<string> seasons = new List<string>();
            if (months.Contains(3) || months.Contains(4) || months.Contains(5)) seasons.Add("Spring");
            if (months.Contains(6) || months.Contains(7) || months.Contains(8)) seasons.Add("Summer");
            if (months.Contains(9) || months.Contains(10) || months.Contains(11)) seasons.Add("Fall");
            if (months.Contains(12) || months.Contains(1) || months.Contains(2)) seasons.Add("Winter");
            return string.Join(", ", seasons.ToArray());
        }
    }
}
