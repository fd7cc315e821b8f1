/*
 * Runs the category (shelf) tree of the library finder window: a right-click menu offers renaming,
 * removing an empty category, adding one, and, on material shelves, choosing what new variants
 * start as. Add, rename, remove and kind changes each write through Db first, then call
 * CategoriesWereChanged to re-read _cats, signal the library change and raise CategoriesChanged,
 * and finally call Build to redraw. The Rename and Add menu items only set the _renaming or
 * _adding flag and rebuild the facets; AddCategory and RenameCategory clear that flag when a name
 * comes in. The rest holds static option tables, glyph paths and swatch colours for the sidebar
 * facets, plus small classes for facet options, facet definitions, row marks and card rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using LandscapeSuite.Core;
using LandscapeSuite.Data;

namespace LandscapeSuite.UI
{
    public partial class LibraryFinderWindow : Window
    {
        // A category's right-click menu — rename, or remove once it is empty.
        private void Cat_Menu(object sender, MouseButtonEventArgs e)
        {
            // Marking the routed event handled stops the right-click from reaching handlers
            // further up the tree, so only this menu opens.
            e.Handled = true;
            // CatUnder returns null when the click landed outside any category, and then only "Add
            // a Category…" is offered.
            var cat = CatUnder(e.OriginalSource as DependencyObject);
            // Counts loaded entries whose Def points at this category; entries with a null Def are
            // not counted, and the count is zero when there is no category.
            int holds = cat == null ? 0 : _all.Count(v => v.Def != null && v.Def.CategoryId == cat.Id);

            var m = new ContextMenu();
            // On the sets root the menu holds only a disabled note and returns early, so rename,
            // remove and add are never offered there.
            if (IsSetsRoot())
            {
                m.Items.Add(new MenuItem { Header = SetsNote, IsEnabled = false });
                m.PlacementTarget = sender as UIElement;
                m.IsOpen = true;
                return;
            }
            // For a material shelf: what a new variant on it starts as, chosen from each group's words.
            if (cat != null && IsHard())
            {
                var sel = cat;
                // What this shelf's new variants start as now, shown in the menu's header.
                var found = HardKind.Of(sel.Id, _cats);
                // When HardKind.Of returns an empty string, "Surfaces" is used instead; if the
                // resulting word is also empty, the header reads "choose".
                var cur = HardKind.NewVariantWordBy(found.Length == 0 ? "Surfaces" : found, sel);
                var nvPick = new MenuItem { Header = "Kind for New Variants  —  " + (cur.Length == 0 ? "choose" : cur),
                    ToolTip = "What a new variant on this shelf starts as; you change it on its card (Application). "
                            + "Nothing already made changes." };
                foreach (WhatIsIt.Group g in WhatIsIt.Groups)
                {
                    // A separator between one group's choices and the next.
                    if (nvPick.Items.Count > 0) nvPick.Items.Add(new Separator());
                    // A restudied current word from this group is shown checked but disabled, so
                    // it still shows as the current kind but cannot be picked again.
                    if (WhatIsIt.IsRestudied(cur) && ReferenceEquals(WhatIsIt.GroupOf(cur), g))
                        nvPick.Items.Add(new MenuItem { Header = WhatIsIt.RestudyChip(cur), IsCheckable = true,
                            IsChecked = true, IsEnabled = false, ToolTip = g.Title });
                    foreach (string word in WhatIsIt.OfferedIn(g))
                    {
                        // Each item's click handler captures its own word.
                        string w = word;
                        var item = new MenuItem { Header = w, IsCheckable = true,
                            IsChecked = string.Equals(w, cur, StringComparison.Ordinal), ToolTip = g.Title };
                        item.Click += (a, b) => SetShelfKind(sel, w);
                        nvPick.Items.Add(item);
                    }
                }
                m.Items.Add(nvPick);
            }
            if (cat != null)
            {
                var c = cat;
                // Clearing _adding ensures only one editor flag is set when BuildFacets redraws.
                m.Items.Add(Item("Rename…", () => { _adding = false; _renaming = c.Id; BuildFacets(); }));
                // With holds = 3 the header reads "Remove — 3 " followed by Noun() and " in it";
                // with holds = 1 it uses NounSingular().
                var rm = new MenuItem { Header = holds > 0 ? "Remove  —  " + holds + " " + (holds == 1 ? NounSingular() : Noun()) + " in it" : "Remove",
                    IsEnabled = holds == 0,
                    ToolTip = holds > 0 ? "Only an empty category can be removed." : null };
                // WPF hides tooltips on disabled items by default, so this keeps the "only an
                // empty category" explanation visible.
                ToolTipService.SetShowOnDisabled(rm, true);
                rm.Click += (a, b) => RemoveCategory(c);
                m.Items.Add(rm);
                m.Items.Add(new Separator());
            }
            // Adding is offered whether or not a category was under the click.
            m.Items.Add(Item("Add a Category…", () => { _renaming = null; _adding = true; BuildFacets(); }));
            m.PlacementTarget = sender as UIElement;
            m.IsOpen = true;
        }

        // The layer-name prefix a new shelf on the current surface takes.
        private string LayerPrefix()
        {
            // Any other Kind() result, including null, gets the hard-surface prefix.
            switch (Kind())
            {
                case "soft": return "L-PLNT-";
                case "light": return "L-LITE-";
                case "furn": return "L-FURN-";
                default: return "L-HARD-";
            }
        }

        // Add a shelf under the one open.
        private void AddCategory(string name)
        {
            // A null name is treated as empty.
            name = (name ?? "").Trim();
            // The flag is cleared before every return, so the add editor closes even when the name
            // is empty or refused.
            _adding = false;
            // An empty name writes nothing and only redraws the facets.
            if (name.Length == 0) { BuildFacets(); return; }
            // A name matching a sibling under _rootId in any letter case (such as "stone" against
            // "Stone") is refused before anything is written.
            try
            {
                // The category's own layer prefix is derived from its name (its first four letters
                // or digits, uppercase).
                if (_cats.Any(c => c != null && c.ParentId == _rootId &&
                        string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase)))
                { Say("\"" + name + "\" is already a category here.", bad: true); BuildFacets(); return; }
                // New shelves sort one past the largest sibling Sort: with siblings at 1, 2 and 5
                // the new one gets 6, and DefaultIfEmpty(0) makes the first child 1.
                int sort = _cats.Where(c => c != null && c.ParentId == _rootId).Select(c => c.Sort).DefaultIfEmpty(0).Max() + 1;
                // Made safe as a layer name, so no character CAD will not take reaches it.
                string prefix = LayerState.SafeLayerName(LayerPrefix()
                    + new string(name.ToUpperInvariant().Where(char.IsLetterOrDigit).Take(4).ToArray()));
                // For "Paving 2" on a hard surface the prefix is "L-HARD-" plus "PAVI" before
                // SafeLayerName; a name with fewer than four letters or digits gives a shorter
                // tail, and one with none gives only the kind's prefix.
                string newId = Db.AddCategory(_rootId, name, sort, prefix);
                // Give the new shelf its code.
                try { Db.EnsureCategoryCodes(); }
                catch (Exception codeEx) { Fault.Note("LibraryFinder — the new category's code", codeEx); }
                // Carry the library's prefixes onto the open project too.
                try { if (Db.GetCurrentProject() != null) Db.CopyLibraryPrefixesToProject(true); }
                catch (Exception rewireEx) { Fault.Note("LibraryFinder — the new category's prefix on the project", rewireEx); }
                // Not for the soft library: catch up the element catalog.
                if (!IsSoft()) { try { Db.EnsureElementCatalog(); } catch (Exception fieldsEx) { Fault.Note("LibraryFinder — the new category's fields", fieldsEx); } }
                // The three follow-up steps above each catch their own failure, so the category
                // stays added and is still picked even if codes, project prefixes or the catalog
                // fail.
                CategoriesWereChanged();
                // The new shelf is picked through a fresh Category carrying only Id, Name and
                // ParentId, not through the re-read entry in _cats.
                PickCategory(new Category { Id = newId, Name = name, ParentId = _rootId });
                Say("\"" + name + "\" added.");
            }
            catch (Exception ex) { Fault.Note("LibraryFinder — the category was not added", ex); Say("Could not add it: " + ex.Message, bad: true); }
            // Build runs after both success and a caught failure; the early returns above only
            // call BuildFacets.
            Build();
        }

        // Set what a new variant on this shelf starts as.
        private void SetShelfKind(Category c, string kind)
        {
            // The in-memory c.Kind changes only after Db.SetShelfKind succeeds, so a failed write
            // leaves the shelf as it was.
            try { Db.SetShelfKind(c.Id, kind); c.Kind = kind; CategoriesWereChanged();
                // The message comes from HardKind.NewVariantsSaid with the phrase " on this
                // project" removed.
                Say(HardKind.NewVariantsSaid(c.Name, kind).Replace(" on this project", "")); }
            catch (Exception ex) { Fault.Note("LibraryFinder — the shelf's kind was not set", ex); Say("Could not set it: " + ex.Message, bad: true); }
            Build();
        }

        /// <summary>
        /// Renames a category among the siblings under _rootId and carries the new name into the
        /// category facet's selection.
        /// </summary>
        private void RenameCategory(Category c, string name)
        {
            name = (name ?? "").Trim();
            // The flag is cleared before any return, so the rename editor always closes.
            _renaming = null;
            // An ordinal comparison means a case-only change such as "stone" to "Stone" is still
            // written, while an identical or empty name only redraws.
            if (name.Length == 0 || string.Equals(name, c.Name, StringComparison.Ordinal)) { BuildFacets(); return; }
            try
            {
                // The category itself is excluded from the duplicate check, so the case-only
                // rename above is not refused against itself.
                if (_cats.Any(x => x != null && x.ParentId == _rootId && x.Id != c.Id &&
                        string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase)))
                { Say("\"" + name + "\" is already a category here.", bad: true); BuildFacets(); return; }
                Db.RenameCategory(c.Id, name);
                var set = Sel(CatFacet);                    // keep a named filter a name
                // The old name is swapped for the new one only if it was selected; an unselected
                // category adds nothing to the filter.
                if (set.Remove(c.Name ?? "")) set.Add(name);
                CategoriesWereChanged();
                Say("Renamed to \"" + name + "\".");
            }
            catch (Exception ex) { Fault.Note("LibraryFinder — the category was not renamed", ex); Say("Could not rename it: " + ex.Message, bad: true); }
            Build();
        }

        /// <summary>
        /// Removes a category after the user confirms; declining returns without writing or
        /// redrawing.
        /// </summary>
        private void RemoveCategory(Category c)
        {
            if (!Ask.Act(this, "Remove the Category", "Remove the category \"" + c.Name + "\"?",
                "It leaves the library's tree.", "Remove the Category", "Keep It", "Ctrl+Z will not bring it back."))
                return;
            try
            {
                // Db.RemoveCategory returns null on success, or a message when it refuses.
                string refused = Db.RemoveCategory(c.Id);
                // A refusal is shown both as a dialog and in the status line, and the method
                // returns before Build.
                if (refused != null)
                {
                    MessageBox.Show(this, refused, Brand.Product, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    Say(refused, bad: true);
                    return;
                }
                // The removed name is dropped from the category facet's selection, so the filter
                // keeps no category that no longer exists.
                Sel(CatFacet).Remove(c.Name ?? "");
                CategoriesWereChanged();
                Say("\"" + c.Name + "\" removed.");
            }
            catch (Exception ex) { Fault.Note("LibraryFinder — the category was not removed", ex); Say("Could not remove it: " + ex.Message, bad: true); }
            Build();
        }

        /// <summary>
        /// Called after every category write, so the tree, the rest of the library and any
        /// CategoriesChanged subscriber see the change.
        /// </summary>
        private void CategoriesWereChanged()
        {
            // Re-read the categories, so the new tree shows at once.
            try { _cats = Db.Library.Categories(); }
            catch (Exception ex) { Fault.Note("LibraryFinder — categories re-read", ex); }
            // Any failure in Db.LibraryChanged is swallowed without a note.
            try { Db.LibraryChanged(); } catch { }
            // The event is raised only when something subscribes to it, and a handler's exception
            // is noted rather than passed on.
            if (CategoriesChanged != null)
                try { CategoriesChanged(); } catch (Exception ex) { Fault.Note("LibraryFinder — after a category change", ex); }
        }

        private static readonly Brush Clear = Brushes.Transparent;

        /// <summary>
        /// Keys match the six entries of Families; each value is geometry in WPF path
        /// mini-language.
        /// </summary>
        private static readonly Dictionary<string, string> FamilyGlyph = new Dictionary<string, string>
        {
            { "Stone", "M4,16 L8,7 L13,10 L16,5 L20,16 Z" },
            { "Concrete", "M4,6 H20 V18 H4 Z M8,9 V10 M12,11 V12 M15,8 V9 M10,15 V16 M16,14 V15" },
            { "Wood", "M4,7 H20 V17 H4 Z M4,11 H20 M4,14 H20" },
            { "Ceramic", "M12,4 L20,12 L12,20 L4,12 Z M12,8 L16,12 L12,16 L8,12 Z" },
            { "Aggregates", "M9,9 A2,2 0 1 1 5,9 A2,2 0 1 1 9,9 M15.6,7 A1.6,1.6 0 1 1 12.4,7 A1.6,1.6 0 1 1 15.6,7 M19.2,13 A2.2,2.2 0 1 1 14.8,13 A2.2,2.2 0 1 1 19.2,13 M11.4,15 A2.4,2.4 0 1 1 6.6,15 A2.4,2.4 0 1 1 11.4,15 M15.4,17 A1.4,1.4 0 1 1 12.6,17 A1.4,1.4 0 1 1 15.4,17" },
            { "Edges & special", "M4,19 H11 V10 H20 M11,10 L9,7 H20" }
        };

        private static readonly string[] SeasonNames = { "Spring", "Summer", "Fall", "Winter" };
        /// <summary>
        /// Read in parallel with SeasonNames by index, so Winter's months run across the year's
        /// end.
        /// </summary>
        private static readonly int[][] SeasonMonths = { new[] { 3, 4, 5 }, new[] { 6, 7, 8 }, new[] { 9, 10, 11 }, new[] { 12, 1, 2 } };

        /// <summary>
        /// Each pair is the stored value, then the label shown, so "ground-cover" is shown as
        /// "Herbaceous".
        /// </summary>
        private static readonly string[][] Forms =
        {
            new[] { "tree", "Tree" }, new[] { "shrub", "Shrub" }, new[] { "palm", "Palm" }, new[] { "vine", "Vine" },
            new[] { "ground-cover", "Herbaceous" }, new[] { "lawn", "Grass" }, new[] { "cactus", "Cactus / Succulent" },
            new[] { "bulb", "Bulb" }
        };

        /// <summary>
        /// The same value-then-label pairs; "palm" is a value both here and in Forms.
        /// </summary>
        private static readonly string[][] Shapes =
        {
            new[] { "rounded", "Round" }, new[] { "oval", "Oval" }, new[] { "upright", "Upright" },
            new[] { "spreading", "Spreading" }, new[] { "vase", "Vase" }, new[] { "pyramidal", "Pyramidal" },
            new[] { "columnar", "Columnar" }, new[] { "weeping", "Weeping" }, new[] { "palm", "Palm" }
        };

        /// <summary>
        /// Pairs a colour name with its swatch hex; the names are the same fourteen used in
        /// TextColours.
        /// </summary>
        private static readonly string[][] Wheel =
        {
            new[] { "White", "#fff8ec" }, new[] { "Yellow", "#e8e727" }, new[] { "Orange", "#e58e24" },
            new[] { "Red", "#bf292a" }, new[] { "Pink", "#e0a5cb" }, new[] { "Purple", "#832e91" },
            new[] { "Blue", "#217ebf" }, new[] { "Blue/Blue-green", "#21bfbd" }, new[] { "Green", "#78ad61" },
            new[] { "Variegated", "#dcd75b" }, new[] { "Silver", "#c1c1c1" }, new[] { "Brown", "#706429" },
            new[] { "Grey", "#999999" }, new[] { "Black", "#404040" }
        };

        private static readonly string[] LeafShapes =
        {
            "Awl", "Cordate", "Deltoid", "Fan", "Lanceolate", "Linear", "Needle", "Oblanceolate", "Oblong",
            "Obovate", "Orbiculate", "Oval", "Ovate", "Rhomboid", "Scale", "Spatulate", "Star", "Sword Shaped",
            "Sagittate - Arrow"
        };

        private static readonly string[] LeafMargins =
        {
            "Entire", "Serrate", "Serrulate", "Double Serrate", "Dentate", "Crenate", "Undulate", "Lobate",
            "Cleft", "Parted", "Incised", "Ciliate", "Pectinate", "Revolute", "Spiny", "Terminal Spine"
        };

        private static readonly string[] LeafTypes =
        {
            "Simple", "Bipinnately compound", "Even Pinnately compound", "Odd Pinnately compund",
            "Palmately Compound", "Trifoliate", "Costapalmate"
        };

        private static readonly string[] LeafVenations =
        {
            "Pinnate", "Parallel", "Palmate", "Nearly Invisible", "Brachidodrome", "Reticualte", "Bowed"
        };

        private static readonly string[] LeafArrangements = { "Alternate", "Opposite", "Spiral", "Whorled" };

        private static readonly string[] Uses =
        {
            "Specimen", "Hedge", "Screen", "Street", "Ground cover", "Mass Planting", "Border Plant", "Container",
            "Indoor", "Shade", "Windbreak", "Erosion control", "Edible", "Medicinal", "Cut Flowers / Arrangements",
            "Pollution Tolerant / Urban", "Wildlife", "Reclamation", "Rock Garden", "Green Wall", "Water/Rain Garden",
            "Sports Field", "Bonsai", "Topiary", "Espalier", "Trellis", "Balcony", "Native to Lebanon"
        };

        /// <summary>
        /// Ordered from slowest to fastest.
        /// </summary>
        private static readonly string[] Growth = { "V. slow", "Slow", "Moderate", "Fast", "V. fast" };
        private static readonly string[] Habits = { "Evergreen", "Semi Evergreen", "Deciduous" };

        /// <summary>
        /// Pairs a colour name with a word-boundary regex; a hyphen counts as a word boundary, so
        /// "blue-green" also matches the Blue pattern, and which name a text yields depends on how
        /// callers combine these rows.
        /// </summary>
        private static readonly string[][] TextColours =
        {
            new[] { "White", "\\b(white|whitish|cream|creamy|ivory)\\b" },
            new[] { "Yellow", "\\b(yellow|yellowish|golden|gold|lemon)\\b" },
            new[] { "Orange", "\\b(orange|orangey|apricot)\\b" },
            new[] { "Red", "\\b(red|reddish|scarlet|crimson|carmine)\\b" },
            new[] { "Pink", "\\b(pink|pinkish|rose|rosy|magenta)\\b" },
            new[] { "Purple", "\\b(purple|purplish|violet|lilac|mauve|lavender)\\b" },
            new[] { "Blue/Blue-green", "\\b(blue-green|bluish-green|glaucous)\\b" },
            new[] { "Blue", "\\b(blue|bluish)\\b" },
            new[] { "Green", "\\b(green|greenish)\\b" },
            new[] { "Variegated", "\\b(variegated)\\b" },
            new[] { "Silver", "\\b(silver|silvery)\\b" },
            new[] { "Brown", "\\b(brown|brownish|bronze|rust|rusty|tan)\\b" },
            new[] { "Grey", "\\b(grey|gray|greyish|grayish)\\b" },
            new[] { "Black", "\\b(black|blackish)\\b" }
        };

        /// <summary>
        /// A separate palette for materials, including Cream, Beige and Gold, which Wheel does not
        /// have.
        /// </summary>
        private static readonly string[][] HardColours =
        {
            new[] { "Grey", "#8a8a8a" }, new[] { "Black", "#2b2b2b" }, new[] { "White", "#f2f0ea" },
            new[] { "Cream", "#efe6cf" }, new[] { "Beige", "#d9c7a4" }, new[] { "Brown", "#7a5533" },
            new[] { "Red", "#a83a2c" }, new[] { "Pink", "#d9a1a6" }, new[] { "Yellow", "#e0c04a" },
            new[] { "Gold", "#c9a13a" }, new[] { "Green", "#5f8a5a" }, new[] { "Blue", "#4a6f9a" }
        };

        private static readonly string[] Families = { "Stone", "Concrete", "Wood", "Ceramic", "Aggregates", "Edges & special" };

        /// <summary>
        /// Keyed by colour temperature in kelvin, in eight fixed steps from 2200 to 6500; a
        /// temperature between steps has no entry of its own.
        /// </summary>
        private static readonly Dictionary<int, string> KelvinHex = new Dictionary<int, string>
        {
            { 2200, "#ffb15c" }, { 2700, "#ffc37a" }, { 3000, "#ffd39a" }, { 3500, "#ffe1b6" },
            { 4000, "#fff0d6" }, { 5000, "#f4f6ff" }, { 5700, "#e8f0ff" }, { 6500, "#dbe9ff" }
        };

        /// <summary>
        /// Pairs of key and path geometry; "other" has the same path here and in FurnGlyphs.
        /// </summary>
        private static readonly string[][] LightGlyphs =
        {
            new[] { "bollard", "M9,3 H15 V21 H9 Z M9,8 H15" },
            new[] { "pole", "M12,21 V6 M12,6 H18 L17,9 H12 M8,21 H16" },
            new[] { "wall", "M4,3 V21 M6,9 H14 V15 H6 Z M14,12 H18" },
            new[] { "down", "M7,3 H17 V8 H7 Z M9,8 L6,20 M15,8 L18,20 M12,8 V20" },
            new[] { "up", "M7,16 H17 V21 H7 Z M9,16 L6,4 M15,16 L18,4 M12,16 V4" },
            new[] { "flood", "M3,8 H13 V16 H3 Z M13,12 H21 M13,9 L20,6 M13,15 L20,18 M8,16 V21" },
            new[] { "spot", "M12,12 A4,4 0 1 1 4,12 A4,4 0 1 1 12,12 M12,12 H21 M12,10 L20,8 M12,14 L20,16" },
            new[] { "linear", "M2,10 H22 V14 H2 Z M5,14 V18 M9,14 V18 M13,14 V18 M17,14 V18" },
            new[] { "step", "M3,20 H9 V15 H15 V10 H21 M10,11 H14 V13 H10 Z" },
            new[] { "garden", "M12,21 V9 M8,9 H16 L12,4 Z M9,21 H15" },
            new[] { "feature", "M4,18 C8,14 16,14 20,18 M12,4 V12 M8,8 L12,12 L16,8" },
            new[] { "other", "M12,3 A9,9 0 1 1 11.9,3 M12,8 V13 M12,16 V17" }
        };

        private static readonly string[][] FurnGlyphs =
        {
            new[] { "seating", "M4,11 H20 V15 H4 Z M6,15 V19 M18,15 V19 M5,11 V6 H7 V11 M19,11 V6 H17 V11" },
            new[] { "bins", "M7,8 H17 L16,20 H8 Z M5,8 H19 M10,5 H14 V8 H10 Z" },
            new[] { "bollards", "M9,4 H15 V20 H9 Z M7,20 H17" },
            new[] { "cycle", "M10,16 A3,3 0 1 1 4,16 A3,3 0 1 1 10,16 M20,16 A3,3 0 1 1 14,16 A3,3 0 1 1 20,16 M7,16 L11,9 H16 L17,16 M11,9 H16" },
            new[] { "planters", "M5,10 H19 L17,20 H7 Z M12,10 V5 M9,7 L12,10 M15,7 L12,10" },
            new[] { "shade", "M3,10 C7,6 17,6 21,10 Z M12,10 V20 M8,20 H16" },
            new[] { "tables", "M3,9 H21 M7,9 V19 M17,9 V19 M5,14 H19" },
            new[] { "grilles", "M4,4 H20 V20 H4 Z M15,12 A3,3 0 1 1 9,12 A3,3 0 1 1 15,12 M4,12 H9 M15,12 H20 M12,4 V9 M12,15 V20" },
            new[] { "signage", "M5,4 H19 V13 H5 Z M12,13 V20 M9,20 H15" },
            new[] { "play", "M4,20 L12,4 L20,20 Z M12,4 V20 M8,12 H16" },
            new[] { "other", "M12,3 A9,9 0 1 1 11.9,3 M12,8 V13 M12,16 V17" }
        };

        // Per row: key, label, unit, and the card line's marker.
        internal static readonly string[][] ShelfNumbers =
        {
            new[] { "len", "Length", "mm", "length: " },
            new[] { "seat", "Seat Height", "mm", "seat: " },
            new[] { "back", "Back", "yn", "back: " },
            new[] { "arms", "Arms", "yn", "arms: " },
            new[] { "wid", "Width", "mm", "width: " },
            new[] { "hgt", "Height", "mm", "height: " },
            new[] { "dia", "Diameter", "mm", "Ø " },
            new[] { "cap", "Capacity", "L", "capacity: " }
        };

        /// <summary>
        /// Static and internal, so it is shared across all windows; it starts empty.
        /// </summary>
        internal static string LastBuildSteps = "";

        // One option's element in the sidebar, and how it paints itself on or off.
        private class OptEl
        {
            public string Facet;
            public string Value;
            public FrameworkElement El;
            /// <summary>
            /// Repaints El as selected (true) or not (false).
            /// </summary>
            public Action<bool> Paint;
        }
    }

    // One choice a facet offers.
    internal class FacetOpt
    {
        public string V;             // the canonical value a card carries
        public string L;             // the label shown
        public string Tip;           // hover text
        public string Hex;           // colour value: its swatch
        public string IconGroup, IconName;   // its icon
        public string Glyph;         // the drawn shape
        public string Logo;          // a logo
        public string Sub;           // a line under its label
        public int Count;
        /// <summary>
        /// Both stay NaN for an option that is not a range.
        /// </summary>
        public double Lo = double.NaN, Hi = double.NaN;   // a range value's span
    }

    // A facet: its options, and how a card is tested against them.
    internal class FacetDef
    {
        public string Id;
        public string Title;
        public FacetKind Kind;           // how the sidebar offers the facet
        public bool Open;                // its box's open by default
        public bool Single;              // one value only
        public bool All;
        public bool ShowEmpty;           // options that count 0 are shown too
        public string NumKey;
        public string Centre;
        public string Hint;              // its sidebar hint
        public string Prefix = "";       // its card line's marker
        public bool Counted = true;      // its rows carry counts
        public string[] Targets;
        public string[] TargetLabels;
        public List<FacetDef> Groups;    // a parent facet's children
        public List<FacetOpt> Opts = new List<FacetOpt>();
        /// <summary>
        /// Takes a card and a set of values and returns whether the card passes this facet.
        /// </summary>
        public Func<CardVM, HashSet<string>, bool> Test;
    }

    // The mark a row shows per value: an icon, a swatch, or a ruled one-word badge.
    public class MarkVM
    {
        public ImageSource Icon { get; set; }
        public Brush Dot { get; set; }
        public string Text { get; set; }
        public string Tip { get; set; }
        public Brush Edge { get; set; }
        /// <summary>
        /// Each part collapses when it is unset, so a row takes space only for the one kind of mark
        /// it carries.
        /// </summary>
        public Visibility IconVis { get { return Icon == null ? Visibility.Collapsed : Visibility.Visible; } }
        public Visibility DotVis { get { return Dot == null ? Visibility.Collapsed : Visibility.Visible; } }
        public Visibility TextVis { get { return string.IsNullOrEmpty(Text) ? Visibility.Collapsed : Visibility.Visible; } }
        /// <summary>
        /// Only a word badge gets a one-pixel ruled edge.
        /// </summary>
        public Thickness EdgeW { get { return new Thickness(string.IsNullOrEmpty(Text) ? 0 : 1); } }
        /// <summary>
        /// A word badge gets three units of padding on each side; icons and swatches get none.
        /// </summary>
        public Thickness Pad { get { return string.IsNullOrEmpty(Text) ? new Thickness(0) : new Thickness(3, 0, 3, 0); } }
        /// <summary>
        /// Each factory sets only one of Icon, Text or Dot, so exactly one part of the mark is
        /// visible.
        /// </summary>
        public static MarkVM Of(ImageSource icon, string tip) { return new MarkVM { Icon = icon, Tip = tip }; }
        public static MarkVM Word(string text, Brush edge, string tip) { return new MarkVM { Text = text, Edge = edge, Tip = tip }; }
        public static MarkVM Swatch(Brush colour, string tip) { return new MarkVM { Dot = colour, Tip = tip }; }
    }

    // One row of cards.
    public partial class LibraryFinderWindow
    {
        public class RowVM
        {
            /// <summary>
            /// The cards shown side by side in one row.
            /// </summary>
            public List<CardVM> Cards { get; set; }
        }
    }
}
