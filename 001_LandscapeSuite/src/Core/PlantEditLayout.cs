using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using LandscapeSuite.Core.Types;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// What the Library plant card is MADE of, in one place — the one arrangement the
    /// editor shows and the editor edits.
    ///
    /// THE RULE: five things make a plant — its SHELF, its BOTANICAL
    /// NAME, what PEOPLE CALL IT, its Arabic name, and its PHOTOGRAPH. They go FIRST, and
    /// they are never hidden. Everything else is useful but optional, and is permitted to
    /// be thorough: using the card should leave it MORE complete than it found it, not
    /// less. So the essentials are on screen, the rest is one press away in
    /// Basic/Advanced, and skipping the advanced never loses what you did enter.
    ///
    /// BASIC = the section screens' `Basic_Rows` plus the whole Essentials screen.
    /// ADVANCED = the section detail screens.
    ///
    /// NEVER change a value quietly: a Field left
    /// untouched writes back exactly what `PlantFields` read.
    /// </summary>
    public static class PlantEditLayout
    {
        // ---- the three doors the editor opens by -------------

        // The two keys the store keeps a card's size and its planting density under, OUTSIDE
        // `PlantFields.All` — so here they are written down once, and the keyword rule in
        // `PlantFields.Get` could never reach them. `PlantFields.Get` is TOLD what they are
        // (the two overrides below), because everything that reads or writes them is this
        // editor's business: the editor, the plant counts, the schedule export, the IES drop.
        public static readonly PlantFields.Field PotSize = new PlantFields.Field(
            "Size and habit", "pot_size_cm", "Pot size (cm)", PlantFields.Kind.Num);
        public static readonly PlantFields.Field PlantsPerM2 = new PlantFields.Field(
            "Size and habit", "spacing_per_m2", "Plants per m²", PlantFields.Kind.Num);

        // What the tender's landscape schedule HAS no column for, and so takes from the
        // LIBRARY CARD and says so: name it there. A project's own columns are that
        // project's, and never follow up into the library (PlantCustomProps).
        public static readonly string[] YoursToFill = new[]
        {
            "install_height_m", "install_spread_m", "pot_size_cm", "spacing_per_m2",
        };

        // A screen is one place in the editor. Every screen's Fields are NOT editable
        // anywhere else: a Field has one place in the card. `Tiered` screens are the
        // ones the Basic/Advanced listing governs (The Essentials is not a tier of
        // anything). `Subs` are the sections under a section: in Basic the
        // door shows section by section with none of their contents — Basic is the
        // section-level view. `Parent` is the other way round, set by the
        // two lists below, so a ledger can be entered from anywhere.
        public sealed class Screen
        {
            public string Id;
            public string Name;
            public string Hint;
            public string[] Rows;
            public Screen Parent;
            public string Title
            {
                // A sub screen's title is prefixed with its parent's name, and a top screen shows
                // its own name.
                get { return Parent == null ? Name : Parent.Name + " › " + Name; }
            }
            public Screen[] Subs = new Screen[0];
            public bool Tiered = true;
        }

        public struct Range
        {
            public string Min, Max, Word;
            public Range(string min, string max, string word)
            {
                // Null ends become "", so later code can read Length without a null check.
                Min = min ?? "";
                Max = max ?? "";
                Word = word ?? "";
            }
            public bool SameAs(Range o)
            {
                // Ranges compare after trimming and by ordinal. " 2" equals "2", but "2.0" does
                // not equal "2".
                return string.Equals((Min ?? "").Trim(), (o.Min ?? "").Trim(), StringComparison.Ordinal)
                    && string.Equals((Max ?? "").Trim(), (o.Max ?? "").Trim(), StringComparison.Ordinal)
                    && string.Equals((Word ?? "").Trim(), (o.Word ?? "").Trim(), StringComparison.Ordinal);
            }
            public override string ToString() { return "[" + Min + " | " + Max + " | " + Word + "]"; }
        }

        // The display and edit the number SHELVES used to be three screens; now `RangeText` /
        // `ParseRange` build one Range so the rule lives in one place.
        public static readonly Dictionary<string, string[]> RangeKeys =
            new Dictionary<string, string[]>(StringComparer.Ordinal)
            {
                { "height", new[] { "mature_height_min_m", "mature_height_m",     "height_text" } },
                { "spread", new[] { "mature_spread_min_m", "mature_spread_m",     "spread_text" } },
                { "root",   new[] { "root_depth_min_m",    "root_depth_max_m", null } },
            };
        static PlantEditLayout.Screen[] BuildSections()
        {
            Screen identity = new Screen
            {
                Id = "identity",
                Name = "Identity",
                Hint = "What people call it, and which shelf it sits on.",
                Rows = new[] { "genus", "species", "common_name", "arabic_name",
                               "aub_Family", "synonym", "aub_Varieties", "code", RowShelf },
            };
            Screen size = new Screen
            {
                Id = "size",
                Name = "Size",
                Hint = "How big it grows, how fast, and what you plant. Installation and the pot size are yours to fill.",
                Rows = new[] { RowHeight, RowSpread, "install_height_m", "install_spread_m",
                               "pot_size_cm", "spacing_per_m2", "clear_stem_m", "growth_rate",
                               "aub_TimeToFullGrowth", "aub_LifeSpan", "aub_LifeCycle", RowRoot, "roots" },
            };
            Screen grow = new Screen
            {
                Id = "grow",
                Name = "Growing Conditions",
                Hint = "What it needs: water, wind, sun and soil.",
                Rows = new[] { "water_category", "wind", "sun", "water_group", "soil",
                               "aub_RequiredSoil", "aub_RequiredSoilPh", "habitat" },
            };
            Screen looks = new Screen
            {
                Id = "looks",
                Name = "Looks and Season",
                Hint = "Its shape, its leaves, and when it flowers.",
                Rows = new[] { "form", "aub_TypeOfPlants", "aub_PlantShapes", "aub_LeafPersistance",
                               "foliage", "aub_FlowerColors", "bloom_months", "bark_trunk", "aroma" },
            };
            // Setting Parent to `looks` makes each sub's Title read "Looks and Season › The Leaf",
            // and makes AdvancedAdds skip the subs.
            looks.Subs = new[]
            {
                new Screen { Id = "g:leaf", Name = "The Leaf", Parent = looks,
                             Hint = "The leaf in detail, to tell the plant apart.",
                             Rows = new[] { "aub_LeafShape", "aub_LeafMargins", "aub_LeafType", "aub_LeafVenation",
                                            "aub_LeafArrangement", "aub_GrowingSeasonColors", "aub_ChanginSeasonColors",
                                            "aub_LeafTextures", "aub_LeafLength", "aub_LeafScent" } },
                new Screen { Id = "g:flower", Name = "Flowers", Parent = looks,
                             Hint = "The flower in detail: when, how big, what kind.",
                             Rows = new[] { "flowers", "aub_FlowerSeasons", "aub_FlowerSizeRange",
                                            "aub_FlowerType", "aub_FlowerScent", "aub_FlowerShowiness" } },
                new Screen { Id = "g:fruit", Name = "Fruit", Parent = looks,
                             Hint = "The fruit, what is edible, and how it is grown on.",
                             Rows = new[] { "fruits_propagation", "aub_FruitColors", "aub_FruitSeasons",
                                            "aub_FruitType", "aub_FruitSizeRanges", "aub_FruitShowiness",
                                            "aub_EdibleParts", "aub_Propagations" } },
            };
            Screen uses = new Screen
            {
                Id = "uses",
                Name = "Uses and Tolerances",
                Hint = "What it is for, and what it stands.",
                Rows = new[] { "aub_Usages", "salinity", "drought", "aub_FrostTolerant",
                               "aub_HeatTolerant", "design_use", "remarks" },
            };
            uses.Subs = new[]
            {
                new Screen { Id = "g:care", Name = "Care and Warnings", Parent = uses,
                             Hint = "Pruning, pests and diseases, and what to watch for.",
                             Rows = new[] { "aub_PruningRequirement", "aub_Pests", "aub_Diseases",
                                            "aub_Toxicity", "thorny", "aub_InvasivePotential", "aub_Littering" } },
            };
            Screen photos = new Screen
            {
                Id = "photos",
                Name = "Photographs",
                Hint = "Four slots: the plant, its leaves, its flower, its fruit. Click, paste, or drop a file on one.",
                Rows = new[] { RowPhotos },
            };
            // The order here is the order the rail lists the sections.
            return new[] { identity, size, grow, looks, uses, photos };
        }
        #pragma warning disable CA1861 // sections are built once at class init — reads of them are hot
        /// <summary>
        /// The Essentials screen reads only constants, so it is ready no matter where it sits. Its
        /// rows are the e: ids and the three name fields, and because Tiered is false every row
        /// always shows.
        /// </summary>
        public static readonly PlantEditLayout.Screen Essentials = new PlantEditLayout.Screen
        {
            Id = IdEssentials,
            Name = "The Essentials",
            Tiered = false,
            Hint = "Four things make a plant: its shelf, its name, what people call it, and a photograph. The rest can wait; every section is on the left.",
            Rows = new[] { EssShelf, "genus", "species", EssName, "common_name", EssPhoto },
        };
        public static readonly PlantEditLayout.Screen Own = new PlantEditLayout.Screen
        {
            Id = IdOwn,
            Name = "Custom Properties",
            Tiered = false,
            Hint = "Columns of your own on this project's plant schedule, such as Caliper (in). Project only.",
            Rows = new string[0],
        };

        /// <summary>
        /// Static fields are set in the order they are written. BuildSections must therefore read
        /// only constants, because Basic and Labels are declared below and would still be null when
        /// it runs.
        /// </summary>
        public static readonly PlantEditLayout.Screen[] Sections = BuildSections();
        #pragma warning restore CA1861

        // The rows a section screen shows in Basic; the rest wait for Every Field.
        public static readonly HashSet<string> Basic = new HashSet<string>(StringComparer.Ordinal)
        {
            "genus", "species", "common_name", "arabic_name", "shelf",
            "height", "spread", "install_height_m", "install_spread_m", "pot_size_cm", "growth_rate",
            "water_category", "sun", "water_group", "soil",
            "form", "aub_TypeOfPlants", "aub_PlantShapes", "aub_LeafPersistance", "aub_FlowerColors", "bloom_months",
            "aub_Usages", "wind", "salinity", "drought",
            "photos",
        };

        private static readonly Dictionary<string, string> Labels = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "genus", "Genus" }, { "species", "Species" }, { "common_name", "Common Name" },
            { "arabic_name", "Arabic Name" }, { "code", "Code" }, { "synonym", "Synonym" },
            { "aub_Family", "Family" }, { "aub_Varieties", "Varieties" },
            { "install_height_m", "Installation Height" }, { "install_spread_m", "Installation Spread" },
            { "pot_size_cm", "Pot Size" }, { "spacing_per_m2", "Plants per m²" },
            { "spacing_mode", "Plants per m²" }, { "roots", "Roots" },
            { "growth_rate", "Growth Rate" }, { "aub_TypeOfPlants", "Plant Form" },
            { "aub_PlantShapes", "Canopy Shape" }, { "aub_LeafPersistance", "Leaf Habit" },
            { "aub_LifeCycle", "Life Cycle" }, { "aub_TimeToFullGrowth", "Age at Maturity" },
            { "aub_LifeSpan", "Life Span" }, { "habitat", "Habitat" },
            { "soil", "Soil" }, { "water_category", "Water" }, { "sun", "Sun" },
            { "water_group", "Water Group" }, { "aub_RequiredSoil", "Soil Type" },
            { "aub_RequiredSoilPh", "Soil pH" }, { "form", "Form" },
            { "foliage", "Foliage" }, { "flowers", "Flowers" }, { "bloom_months", "Bloom Months" },
            { "fruits_propagation", "Fruits and Propagation" }, { "aroma", "Aroma" },
            { "bark_trunk", "Bark and Trunk" }, { "aub_LeafShape", "Shape" }, { "aub_LeafMargins", "Margin" },
            { "aub_LeafType", "Type" }, { "aub_LeafVenation", "Venation" }, { "aub_LeafArrangement", "Arrangement" },
            { "aub_GrowingSeasonColors", "Colour, Growing" }, { "aub_ChanginSeasonColors", "Colour, Changing" },
            { "aub_LeafTextures", "Texture" }, { "aub_LeafLength", "Length" }, { "aub_LeafScent", "Scent" },
            { "aub_FlowerColors", "Flower Colour" }, { "aub_FlowerSeasons", "Flowering Time" },
            { "aub_FlowerSizeRange", "Flower Size" }, { "aub_FlowerType", "Flower Type" },
            { "aub_FlowerScent", "Flower Scent" }, { "aub_FlowerShowiness", "Showy Flowers" },
            { "aub_FruitColors", "Fruit Colour" }, { "aub_FruitSeasons", "Fruiting Time" },
            { "aub_FruitType", "Fruit Type" }, { "aub_FruitSizeRanges", "Fruit Size" },
            { "aub_FruitShowiness", "Showy Fruit" }, { "aub_EdibleParts", "Edible Parts" },
            { "aub_Propagations", "Propagation" }, { "design_use", "Design Use and Value" },
            { "wind", "Wind" }, { "salinity", "Salinity" }, { "drought", "Drought" },
            { "remarks", "Remarks" }, { "aub_FrostTolerant", "Frost Tolerant" },
            { "aub_HeatTolerant", "Heat Tolerant" }, { "aub_Usages", "Landscape Use" },
            { "aub_PruningRequirement", "Pruning" }, { "aub_Pests", "Pests" }, { "aub_Diseases", "Diseases" },
            { "aub_Toxicity", "Toxic" }, { "aub_InvasivePotential", "Invasive" },
            { "aub_Littering", "Litters" }, { "thorny", "Thorny" }, { "clear_stem_m", "Clear Stem" },
            { "height", "Mature Height" }, { "spread", "Mature Spread" }, { "root", "Root Depth" },
            { "shelf", "Shelf" }, { "photos", "Photographs" },
            { EssShelf, "Shelf" }, { EssName, "Botanical Name" }, { EssPhoto, "Plant Photograph" },
        };

        /// <summary>
        /// A single figure is digits with at most one dot, and the dot may come first (".5"). A
        /// trailing dot ("5.") or a sign does not match.
        /// </summary>
        private static readonly Regex NumRx = new Regex(@"^\d*\.?\d+$", RegexOptions.CultureInvariant);
        /// <summary>
        /// A pair is two unsigned decimals joined by an en dash, an em dash, a hyphen or "to", in
        /// any letter case. Signs, exponents and thousands separators never match.
        /// </summary>
        private static readonly Regex PairRx = new Regex(@"^(\d*\.?\d+)\s*(?:[–—-]|to)\s*(\d*\.?\d+)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        public const string RowHeight = "height";
        public const string RowSpread = "spread";
        public const string RowRoot = "root";
        public const string RowShelf = "shelf";
        public const string RowPhotos = "photos";
        public const string EssShelf = "e:shelf";
        public const string EssName = "e:name";
        public const string EssPhoto = "e:photo";
        public const string IdEssentials = "ess";
        public const string IdOwn = "own";
        public const string IdPhotos = "photos";

        // The drawings every face of the editor stands against — one string, so the
        // card and the readings behind it cannot drift apart.
        public const string TouchingNote = "Crowns just meet at the installation spread, else the mature spread. The count is what fits.";
        public const string ByNumberNote = "How many you plant per square metre: a bed drawn as plants, a fill and the schedule count by it.";

        // ---- the data-entry rules in one place ----------

        // A short list of words is checkable on one screen; past this a screen of toggles
        // loses its own place, and finding it is typing, not scrolling. A DETAIL, not a
        // limit: the list has more than twelve words in it.
        public const int ShortList = 5;
        public const int FindOver = 12;

        // Root Depth takes METRES: the building behind it does the same (its unit_length),
        // and a figure typed in feet would have drawn a root a foot away. Said where it is
        // typed, because the field's own label already says so and the drawing did not.
        public const string RootDepthProblem = "Root Depth takes metres, such as 1.2 – 1.5.";

        // A card is a card — its name is what makes it one, and it is the only way this open
        // library's plants are looked up. Section 44 on the genus and the public name
        // (NOTICE's last line): the door CANNOT save a plant without one.
        public const string NeedsAName = "A plant needs a genus and a species.";

        // ---- The plant card, as its own pages ----

        // Where the editor lists its rows and tells each door's failures, held in one place: a
        // face that quietly kept its own list of the editor's rows would change when a row was
        // added, and bump white until the copy was found (the rule the Arabic list bought).
        public static string LabelOf(string id)
        {
            string label;
            // The label is looked up in this order: the fixed Labels table, then the field's own
            // label in title case, then the bare id. A null id gives "".
            if (id != null && Labels.TryGetValue(id, out label)) return label;
            PlantFields.Field f = FieldOf(id);
            return f == null ? (id ?? "") : TitleCase.Of(f.Label);
        }

        // The field a row id shows — Field_For_Row's one reader, shared. The two
        // fields the library keeps OUTSIDE PlantFields.All answer first, by NAME: the
        // keyword classifier below neither finds one nor owns the rule for the other two, and
        // putting the decision there would be matching entry-room rows by keyword.
        public static PlantFields.Field FieldOf(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            // These two keys are answered by name before PlantFields.Get is asked, so its keyword
            // rule never decides them.
            if (string.Equals(id, PotSize.Key, StringComparison.Ordinal)) return PotSize;
            if (string.Equals(id, PlantsPerM2.Key, StringComparison.Ordinal)) return PlantsPerM2;
            return PlantFields.Get(id);
        }

        // The keys one Field page could read and write, in the order the rows show them.
        public static string[] RowKeys(string id)
        {
            string[] join;
            // A range row expands to its stored columns, and the null third key is dropped. For
            // example, "root" gives the two depth keys and "height" gives three.
            if (id != null && RangeKeys.TryGetValue(id, out join))
                return join.Where(k => k != null).ToArray();
            if (id == "genus" || id == "species" || id == "common_name") return new[] { id };
            // The density row also owns spacing_mode, so the two are read and written together.
            if (string.Equals(id, PlantsPerM2.Key, StringComparison.Ordinal)) return new[] { id, "spacing_mode" };
            return FieldOf(id) == null ? new string[0] : new[] { id };
        }

        // The unit a Field is SHOWN in (PlantUnits kind): a length is the whole-number steps
        // the card keeps ("0.5 m", "2 m"), an area a density, the rest words one would say.
        public static string UnitOf(string key)
        {
            if (string.Equals(key, PlantsPerM2.Key, StringComparison.Ordinal)) return "/m²";
            if (string.Equals(key, PotSize.Key, StringComparison.Ordinal)) return "cm";
            return "m";
        }

        // The USER's unit (Settings → Units), for a size the file keeps in metres:
        // two words the card's reading and its editor use — what the field is SHOWN
        // in, and the small word after the number — so the figure beside them and
        // the field state the same unit. The unit still has to be NAMED: a figure in
        // metres and one in feet look exactly alike.
        public static string UnitOf(string key, string unit)
        {
            if (string.Equals(key, PlantsPerM2.Key, StringComparison.Ordinal)) return "/m²";
            // Range rows take the user's unit word. Sizes go through PlantUnits.ShownUnit, and
            // other keys fall back to the fixed units above.
            if (key != null && RangeKeys.ContainsKey(key)) return MadeUnits.WordOf(PlantUnits.Of(unit));
            if (!PlantUnits.IsSize(key)) return UnitOf(key);
            return MadeUnits.WordOf(PlantUnits.ShownUnit(key, unit));
        }

        // The pot's own worked example and note, in the unit the user set: the file
        // keeps cm, but a pot in cm is meaningless to a user who works in feet.
        public static string PotHint(string unit) { return "e.g. " + PlantUnits.Example(0.25, PlantUnits.ShownUnit("pot_size_cm", unit)); }
        public static string PotNote(string unit) { return "The pot you specify, in " + PlantUnits.Word(PlantUnits.ShownUnit("pot_size_cm", unit)) + "."; }

        // The TOUCHING reading: a spread the total asks, divided as a circle — n plants
        // on one the crowns just reach. None of this is kept: Spacing Radius is the
        // census's own to overwrite, so the figure lives on the card and is read off it.
        public static string TouchingFigure(System.Collections.Generic.IDictionary<string, string> props)
        {
            PlantDensity.Reading r = PlantDensity.FromCrown(props);
            // A number the card never had is NOT a density: claiming it as one is
            // the fabrication the item forbids.
            return r.Known ? PlantDensity.Approx(r.PerM2) + " /m² from the crown" : "No spread to work it out from";
        }

        // Whether a name is one the add/import path is yours to answer — the two a library
        // plant is made of: what one IS, and where one came from.
        // (Extended to the four the catalogue's writer names: the shipped
        // library was published unsized, and a library file the writer cannot make merit
        // imports beside the bundled one, not instead of it.)
        public static bool IsYoursToFill(string key)
        {
            return Array.IndexOf(YoursToFill, key) >= 0;
        }

        // The words a row's control offers: the field's own vocab, or the two seasons
        // the card's seasons row is restricted to. This was wired in as
        // the Basic-screen filter; the tiering rewrite rebuilt the screens
        // without it, so the card's season fields offered EVERY season word again.
        public static string[] VocabOf(PlantFields.Field f)
        {
            if (f == null) return new string[0];
            if (f.Kind == PlantFields.Kind.Seasons) return PlantFields.SeasonWords;
            if (f.Kind == PlantFields.Kind.YesNo) return new[] { "Yes", "No" };
            return f.Vocab ?? new string[0];
        }

        // Which kinds take several words at once: a seasons row, and every
        // multiword vocab.
        public static bool MultiOf(PlantFields.Field f)
        {
            if (f == null) return false;
            if (f.Kind == PlantFields.Kind.Seasons) return true;
            if (f.Kind == PlantFields.Kind.YesNo) return false;
            return f.Multi;
        }

        // ---- the Library card's own fields ----
        public static PlantEditControl ControlOf(string id)
        {
            // The card's own rows, first: a Field's kind says what a COLUMN is, and the card
            // reads several columns as one number, so only the id knows.
            if (id != null && RangeKeys.ContainsKey(id)) return PlantEditControl.Range;
            if (id == RowShelf) return PlantEditControl.Shelf;
            if (id == RowPhotos) return PlantEditControl.Photos;
            PlantFields.Field f = FieldOf(id);
            if (f == null) return PlantEditControl.None;
            // Kinds not named here fall through to the vocabulary rules below.
            switch (f.Kind)
            {
                case PlantFields.Kind.Text: return PlantEditControl.Text;
                case PlantFields.Kind.Long: return PlantEditControl.Prose;
                case PlantFields.Kind.Num: return PlantEditControl.Num;
                case PlantFields.Kind.Months: return PlantEditControl.Months;
                case PlantFields.Kind.YesNo: return PlantEditControl.Seg;
                case PlantFields.Kind.Seasons: return PlantEditControl.Pills;
                case PlantFields.Kind.Hidden: return PlantEditControl.None;
            }
            // Water is its own control: four vocab words, but the LOOKUP beside
            // the stored words — so a plant's water is one pick, not two.
            if (f.Key == "water_group") return PlantEditControl.WaterGroup;
            // A long list is a pick; among them the colours keep their swatch line.
            int n = (f.Vocab ?? new string[0]).Length;
            // Colours and pruning always get a Pick. Any other list longer than ShortList (5) does
            // too; for example, six words give a Pick and five give Seg or Pills.
            if (f.Kind == PlantFields.Kind.Colours || f.Key == "aub_PruningRequirement" || n > ShortList)
                return PlantEditControl.Pick;
            if (f.Kind == PlantFields.Kind.Icons) return PlantEditControl.Tiles;
            return f.Multi ? PlantEditControl.Pills : PlantEditControl.Seg;
        }

        // Past FindOver words, a list is found by typing rather than scrolled.
        public static bool TypeToFind(int words) { return words > PlantEditLayout.FindOver; }

        // ---- the rail and the sub-rails ----

        // The screens in the order the rail lists them. The design never shows a ledger
        // screen to someone looking from the Add door, and an
        // Add-room plant has no project for a Custom Property to be a column of — only
        // the Library and the Library Project doors get the five above.
        public static List<Screen> Rail(PlantEditDoor door)
        {
            List<Screen> list = new List<Screen>();
            // Only the Add door opens on Essentials, and only the Project door gets Custom
            // Properties at the end. Every door lists the Sections in between.
            if (door == PlantEditDoor.Add) list.Add(Essentials);
            list.AddRange(Sections);
            if (door == PlantEditDoor.Project) list.Add(Own);
            return list;
        }
        public static List<Screen> SubsOf(Screen s, bool advanced)
        {
            List<Screen> list = new List<Screen>();
            if (s == null || s.Subs == null) return list;
            foreach (Screen g in s.Subs)
            {
                // In Basic, a sub appears only if at least one of its rows is in the Basic set.
                if (!advanced && !g.Rows.Any(id => Basic.Contains(id))) continue;
                list.Add(g);
            }
            return list;
        }

        // The rows one picked section SCREEN shows: the rest is two doors
        // away, under the section and then under Advanced.
        public static List<string> RowsOf(Screen s, bool advanced, PlantEditDoor door)
        {
            List<string> rows = new List<string>();
            if (s == null) return rows;
            foreach (string id in s.Rows)
                if (!s.Tiered || advanced || Basic.Contains(id)) rows.Add(id);
            return rows;
        }

        // The screens the view can be on, left to right down the two rails, including
        // the Add door's one — used by the tests to
        // prove every screen is VIEWED.
        public static List<string> FlatOrder(PlantEditDoor door, bool advanced)
        {
            List<string> ids = new List<string>();
            foreach (Screen s in PlantEditLayout.Rail(door))
            {
                ids.Add(s.Id);
                foreach (Screen g in PlantEditLayout.SubsOf(s, advanced)) ids.Add(g.Id);
            }
            return ids;
        }

        public static Screen ScreenById(string id)
        {
            if (id == IdEssentials) return Essentials;
            if (id == IdOwn) return Own;
            foreach (Screen s in Sections)
            {
                if (s.Id == id) return s;
                foreach (Screen g in s.Subs) if (g.Id == id) return g;
            }
            return null;
        }

        // The line that says what the Advanced door adds on a section:
        // MORE rows and the DETAIL screens BELOW it — never a duplicate of a door
        // that is already open. "the leaf and the fruit" said double on a screen whose
        // leaf rows are already showing, and the same screen named what is one door away
        // ("spread, root, form, and so on"): one list, placed at one door.
        public static string AdvancedAdds(Screen s, PlantEditDoor door)
        {
            // Subs, untiered screens and screens with nothing hidden give "". For example, Looks
            // and Season hides foliage, bark_trunk and aroma and has three subs, so it gives
            // "Every Field shows 3 more here, and The Leaf, Flowers, Fruit under it."
            if (s == null || s.Parent != null || !s.Tiered) return "";
            int rows = s.Rows.Count(id => !Basic.Contains(id));
            List<string> subs = (s.Subs ?? new Screen[0]).Select(g => g.Name).ToList();
            if (rows == 0 && subs.Count == 0) return "";
            string names = "";
            if (subs.Count == 1) names = subs[0];
            else if (subs.Count > 1) names = string.Join(", ", subs.ToArray());
            string line = "Every Field shows ";
            if (rows > 0) line += rows + " more here";
            if (rows > 0 && names.Length > 0) line += ", and ";
            if (names.Length > 0) line += names + " under it";
            return line + ".";
        }

        // How many Fields there are in all, for the door's own count: the
        // section parts in full, the photo row counted as its four slots.
        public static int EveryFieldCount(PlantEditDoor door)
        {
            int n = 0;
            foreach (Screen s in Sections)
            {
                // The count always uses the full Library view whatever the door, and the photo row
                // counts as its four slots.
                foreach (string id in RowsOf(s, true, PlantEditDoor.Library))
                    n += id == RowPhotos ? 4 : 1;
                foreach (Screen g in s.Subs) n += RowsOf(g, true, PlantEditDoor.Library).Count;
            }
            return n;
        }

        // The word the door shows for its own count.
        public static string ShowLine(bool everyField, int count)
        {
            if (!everyField) return "Basics: the fields most plants need. Every Field adds the rest and four detail pages.";
            return "Every Field: all " + count + ", with The Leaf, Flowers, Fruit and Care under their sections.";
        }

        // A ledger screen's title. The five the card is tiered into
        // read better as the grouping the card always had; the rest keep their
        // own names.
        public static string LedgerTitle(string screenId)
        {
            switch (screenId)
            {
                case "identity": return "Its Names and Shelf";
                case "size": return "How Big It Grows";
                case "grow": return "What It Needs";
                case "looks": return "How It Looks";
                case "g:leaf": return "The Leaf in Detail";
                case "g:flower": return "The Flower in Detail";
                case "g:fruit": return "The Fruit";
                case "uses": return "What It Is For";
                case "g:care": return "Care and Warnings";
                default:
                    Screen s = ScreenById(screenId);
                    return s != null ? s.Name : "";
            }
        }

        // The line under a section's title: how many rows it holds, and where the
        // answers live — every Field is on The Essentials' rows until Advanced.
        public static string LedgerSub(int rows, bool allInBasics)
        {
            // For example, (1, false) gives "1 row" and (3, true) gives "3 rows · all in Basics".
            return rows + (rows == 1 ? " row" : " rows") + (allInBasics ? " · all in Basics" : "");
        }

        // The footer placements: a sub is not in the tiers below it, so it
        // reads against its PARENT's place — entered from the door it has a Back, and
        // an Advanced page a ‹ this section; neither means it changes anyone else.
        public static string LedgerNext(string prev, string next, bool doorOpen)
        {
            string tail = string.IsNullOrEmpty(next) ? "" : next + " ›";
            // The back link appears only with the door open and a previous name. For example,
            // ("Size", "Water", true) gives "‹ Size · Water ›", and a closed door gives just
            // "Water ›".
            if (!doorOpen || string.IsNullOrEmpty(prev)) return tail;
            return "‹ " + prev + (tail.Length > 0 ? " · " + tail : "");
        }

        // The per-door footer line for the open door's own page: every
        // screen of one door reads the same page in the same order, so the line
        // survives a Next from the last screen. Entering the page does not open the
        // control; a miss on a door that leaves on a pick says so.
        public static string DoorFoot(string kind)
        {
            switch (kind)
            {
                case "one": return "A press picks it and goes back to the section; Esc goes back without a change.";
                case "any": return "A press switches one on or off; ‹ goes back with them; Esc goes back without a change.";
                case "pick": return "A pick (or Done) keeps it and goes back to the section; Esc puts it back.";
                default: return "Enter or ‹ keeps it; Esc puts it back.";
            }
        }

        // The words the picker should tell a door that was shut without a value,
        // from the words the page would have offered — never a fixed list, so a
        // vocabulary can change without this noticing.
        public static string NonePicked(IList<string> words)
        {
            if (words == null || words.Count == 0) return "none picked";
            // Up to four words are listed as "a, b or c". More than four show only the count, and
            // a single word is named alone.
            if (words.Count > 4) return "none picked · " + words.Count + " to pick from";
            if (words.Count == 1) return "none picked · " + words[0];
            return "none picked · " + string.Join(", ", words.Take(words.Count - 1).ToArray()) + " or " + words[words.Count - 1];
        }

        // The months a plant is in flower or fruit, said the way the plant's own label
        // opens. The STORED string stays flowering regions (a Library plant
        // carries none: PlantCardMonths), so this picks them up only where a card has
        // them — a plant WITH regions keeps the Bloom/Fruit rows among the ones above it.
        public static string MonthsWord(System.Collections.Generic.IEnumerable<int> months)
        {
            // Keeps only months 1 to FindOver (12), drops repeats and sorts them, so the runs
            // below can be found by looking at neighbours. For example, {9, 3, 4, 5, 4} becomes
            // [3, 4, 5, 9] and reads "Mar – May, Sep".
            System.Collections.Generic.List<int> ms = System.Linq.Enumerable.ToList(System.Linq.Enumerable.OrderBy(System.Linq.Enumerable.Distinct(System.Linq.Enumerable.Where(months ?? new int[0], m => m >= 1 && m <= FindOver)), m => m));
            if (ms.Count == 0) return "not set";
            string[] abbr = System.Globalization.CultureInfo.InvariantCulture.DateTimeFormat.AbbreviatedMonthNames;
            System.Collections.Generic.List<string> parts = new System.Collections.Generic.List<string>();
            int start = ms[0], end = start;
            // The loop runs one step past the last month on purpose. At i == ms.Count the final
            // run is written out; without that step the last run would be lost.
            for (int i = 1; i <= ms.Count; i++)
            {
                if (i < ms.Count && ms[i] == end + 1) end = ms[i];
                else
                {
                    // A run of one month shows a single name. A longer run shows its first and
                    // last month joined by an en dash. Month m is abbr[m - 1], and the invariant
                    // culture keeps the names the same on every machine.
                    parts.Add(start == end ? abbr[start - 1] : abbr[start - 1] + " – " + abbr[end - 1]);
                    if (i < ms.Count) start = end = ms[i];
                }
            }
            return string.Join(", ", parts);
        }
        public static string EmptyHint(string id)
        {
            switch (id)
            {
                case "aub_Family": return "e.g. Araceae";
                case "synonym": return "another botanical name";
                case "aub_Varieties": return "e.g. ‘Polly’";
                case "code": return "a planting-design code";
                case "roots": return "how the roots grow";
            }
            PlantFields.Field f = PlantEditLayout.FieldOf(id);
            // Long prose fields and soil get the sentence hint, matching the rows TwoLines widens.
            return f != null && (f.Kind == PlantFields.Kind.Long || id == "soil") ? "not set · a sentence or two" : "not set";
        }

        // Two lines ahead of the wrap on a FULL screen: the prose fields a
        // card's essentials are made of as much as the photo is, read once a year and
        // cramped into one line there.
        public static bool TwoLines(string id)
        {
            PlantFields.Field f = PlantEditLayout.FieldOf(id);
            return f != null && (f.Kind == PlantFields.Kind.Long || id == "soil");
        }
        public static System.Collections.Generic.IEnumerable<string> AllRowIds()
        {
            foreach (Screen s in Sections)
            {
                foreach (string id in s.Rows) yield return id;
                foreach (Screen g in s.Subs) foreach (string id in g.Rows) yield return id;
            }
        }

        // ---- the editable fields -------------
        public static List<string> EditableKeys()
        {
            List<string> keys = new List<string>();
            foreach (PlantFields.Field f in PlantFields.All)
                if (f.Section != "Provenance" && f.Kind != PlantFields.Kind.Hidden) keys.Add(f.Key);
            keys.Add(PotSize.Key);
            keys.Add(PlantsPerM2.Key);
            keys.Add("spacing_mode");
            return keys;
        }

        // ---- the MIN–MAX fields, the stored pair and its single display --

        public static string RangeText(string min, string max, string word)
        {
            string a = PlantFields.NumText(min);
            string b = PlantFields.NumText(max);
            string w = (word ?? "").Trim();
            // A range is shown as "min – max" only when both ends are set and differ; otherwise it
            // shows whichever end is set, max first. For example, ("2", "4", "") gives "2 – 4",
            // ("3", "3", "") gives "3", and ("", "5", "Indefinite") gives "5 · Indefinite".
            string s = a.Length > 0 && b.Length > 0 && a != b ? a + " – " + b : b.Length > 0 ? b : a;
            // The word is joined after " · " so that ParseRange can split it back off at the same
            // mark.
            if (w.Length > 0) s = s.Length > 0 ? s + " · " + w : w;
            return s;
        }

        public static string RangeText(Range r)
        {
            return RangeText(r.Min, r.Max, r.Word);
        }

        // The unit a range is FIELD-ENTERED in depends on which one: a dimension is
        // whatever the Library says (Settings → Units), but the root's depth is
        // stored in METRES with nothing said about it, and stays there.
        public static string RangeText(string min, string max, string word, string unit)
        {
            // A metric library shows the stored metres as they are. Any other unit converts both
            // ends through PlantUnits.Show, using the mature height key for every range.
            if (PlantUnits.Of(unit) == "m") return RangeText(min, max, word);
            return RangeText(PlantUnits.Show(min, "mature_height_m", unit), PlantUnits.Show(max, "mature_height_m", unit), word);
        }

        public static string RangeText(Range r, string unit)
        {
            return RangeText(r.Min, r.Max, r.Word, unit);
        }

        // What the user wrote, stored in the ONE system: a figure drawn with
        // the tape is NEVER written back over a card on its own.
        public static Range ParseRange(string text, string unit)
        {
            Range r;
            // An imperial unit tries the feet-and-inches reader first. If that reader fails, the
            // text falls back to the plain decimal parse and is then converted by
            // PlantUnits.Store, like any other non-metre unit.
            if (MadeUnits.IsImperial(PlantUnits.Of(unit)) && TryImperial(text, unit, out r)) return r;
            Range raw = ParseRange(text);
            // In metres the parsed text is already what the card stores.
            if (PlantUnits.Of(unit) == "m") return raw;
            return new Range(PlantUnits.Store(raw.Min, "mature_height_m", unit), PlantUnits.Store(raw.Max, "mature_height_m", unit), raw.Word);
        }

        // The same rule the vocabularies answer, and the same reason: a card saved
        // without one figure is the difference between a number that means something
        // and one that only passed through.
        public static Range WriteRange(Range stored, string text, string unit)
        {
            string t = (text ?? "").Trim();
            // Text that still reads exactly as the stored range displays in this unit gives back
            // the stored Range untouched. This keeps a value that would not survive a
            // display-then-parse round trip, so an untouched field writes back what was read.
            return string.Equals(t, RangeText(stored, unit).Trim(), StringComparison.Ordinal) ? stored : ParseRange(t, unit);
        }

        // Text FIELD-ENTERED to the card's range. The text is kept as the user typed it
        // (minus the " · " that joins the word back on): only the numbers are parsed. The
        // word is whatever follows the first " · ", so a word that itself holds one will
        // split — a word does not, and a dash joins the numbers as well as the "to" did.
        public static Range ParseRange(string text)
        {
            string t = (text ?? "").Trim();
            // Blank or null text gives an all-empty Range, which RangeText shows as "".
            if (t.Length == 0) return new Range("", "", "");
            string head = t, word = "";
            int hit = t.IndexOf('·');
            // Only the first '·' splits the text. Everything after it, including any further '·',
            // becomes the word.
            if (hit >= 0) { head = t.Substring(0, hit).Trim(); word = t.Substring(hit + 1).Trim(); }
            Range r;
            if (TryNumbers(head, out r)) { r.Word = word; return r; }
            // Text whose head is not a number or a pair is kept whole as the word, "·" included,
            // so nothing typed is dropped.
            return new Range("", "", t);
        }

        // "min – max" or "min":
        //   TryNumbers "3, 3"
        //   TryNumbers "2 to 4"
        //   TryNumbers "2.3"
        //   TryNumbers "Indefinite · software-managed"
        // A figure that is not a number stays on the card as the word itself, so nothing the
        // user wrote is lost.
        static bool TryNumbers(string s, out Range r)
        {
            r = new Range("", "", "");
            s = (s ?? "").Trim();
            if (s.Length == 0) return false;
            Match pair = PairRx.Match(s);
            // Both numbers of a pair go through NumText. A single number becomes Max with Min left
            // empty, so a lone figure is read as the top of the range. For example, "2 to 4" gives
            // ["2" | "4" | ""], and "2.3" gives ["" | "2.3" | ""].
            if (pair.Success) { r = new Range(PlantFields.NumText(pair.Groups[1].Value), PlantFields.NumText(pair.Groups[2].Value), ""); return true; }
            if (NumRx.IsMatch(s)) { r = new Range("", PlantFields.NumText(s), ""); return true; }
            return false;
        }

        // ---- ONE system (and why the Settings' word is NOT this hint) ----

        // The same rule the vocabularies answer, and the same reason: a card saved
        // without one figure is the difference between a number that means something
        // and one that only passed through.
        public static Range WriteRange(Range stored, string text)
        {
            string t = (text ?? "").Trim();
            // This is the unit-less twin of the method above: identical text returns the stored
            // Range, and only edited text is parsed again.
            return string.Equals(t, RangeText(stored).Trim(), StringComparison.Ordinal) ? stored : ParseRange(t);
        }

        // "8", "96in–8ft", "1 1/2"–7": a FIGURE THE USER GAVE, in the unit they set.
        // Only an imperial unit reaches here — in a metric library the field keeps its parse,
        // and a figure the card already holds is answered before this is asked (`WriteRange`),
        // so nothing is converted twice.
        static bool TryImperial(string text, string unit, out Range r)
        {
            r = new Range("", "", "");
            string t = (text ?? "").Trim();
            if (t.Length == 0) return false;

            string head = t, word = "";
            int hit = t.IndexOf('·');
            if (hit >= 0) { head = t.Substring(0, hit).Trim(); word = t.Substring(hit + 1).Trim(); }

            // The same join stays on the screen and on the card: a dash and ' to '.
            string[] parts = Regex.Split(head, @"\s*(?:–|—|\sto\s)\s*");
            // The split joins on an en dash, an em dash or " to " only. Unlike PairRx, a plain
            // hyphen does not split here. Three or more parts are refused, so the caller falls
            // back to the plain parse.
            if (parts.Length < 1 || parts.Length > 2) return false;

            string[] stored = new string[parts.Length];
            for (int i = 0; i < parts.Length; i++)
            {
                double metres;
                // Any part that MadeUnits cannot read in the user's unit refuses the whole range,
                // rather than keeping half of it.
                if (!Types.MadeUnits.Parse(parts[i], PlantUnits.Of(unit), out metres)) return false;
                stored[i] = PlantUnits.StoredFmt(metres / 1000.0, "m");
            }
            // One figure fills Max and leaves Min empty, the same shape TryNumbers gives a single
            // number.
            r = parts.Length == 2 ? new Range(stored[0], stored[1], word) : new Range("", stored[0], word);
            return true;
        }
        public static bool RootDepthOk(string text, string unit)
        {
            Range r;
            // A figure in the user's imperial unit passes here before the decimal-only check below
            // is asked.
            if (MadeUnits.IsImperial(PlantUnits.Of(unit)) && TryImperial(text, unit, out r)) return true;
            return RootDepthOk(text);
        }

        // ---- THE rules, ONE place -------------------------
        public static bool RootDepthOk(string text)
        {
            string t = (text ?? "").Trim();
            // Blank root text passes, so the depth may stay unset. Anything else must read as a
            // number or a pair; a word alone fails.
            if (t.Length == 0) return true;            // blank is fine — leave it unset
            Range r;
            return TryNumbers(t, out r);
        }
        public static string RangeNote(string id, string text)
        {
            return RangeNote(id, text, "m");
        }

        public static string RangeNote(string id, string text, string unit)
        {
            string t = (text ?? "").Trim();
            string u = PlantUnits.Of(unit);
            // For spread, the symbol width note appears only when Max parses as a positive
            // invariant-culture number. Text without such a number warns that placement will ask
            // for the spread. Empty text shows the example instead.
            if (id == RowSpread)
            {
                Range r = ParseRange(t);
                double top;
                if (r.Max.Length > 0 && double.TryParse(r.Max, NumberStyles.Float, CultureInfo.InvariantCulture, out top) && top > 0)
                    return "Placement draws the symbol " + PlantFields.NumText(r.Max) + " " + u + " across.";
                return t.Length > 0
                    ? "No number: placement will ask for the spread."
                    : "A range, such as " + PlantUnits.Example(5, u) + " – " + PlantUnits.Example(7, u) + ", or a word, such as Indefinite.";
            }
            if (id == RowHeight) return "A range, such as " + PlantUnits.Example(15, u) + " – " + PlantUnits.Example(20, u) + ", or a word, such as Indefinite or Over 23.";
            // Every id other than spread and height gets the root-depth check.
            if (!RootDepthOk(t, u)) return RootDepthProblemIn(u);
            return "A range in " + PlantUnits.Word(u) + ".";
        }

        public static string RootDepthProblemIn(string unit)
        {
            string u = PlantUnits.Of(unit);
            // In metres the fixed RootDepthProblem sentence is used. Any other unit builds the
            // same sentence with that unit's word and examples.
            return u == "m" ? RootDepthProblem : "Root Depth takes " + PlantUnits.Word(u) + ", such as " + PlantUnits.Example(1.2, u) + " – " + PlantUnits.Example(1.5, u) + ".";
        }

        // ---- SPLIT/JOIN: the card's comma-joined text, the VOCABULARY'S words ----

        // A multiword card is stored as comma-joined TEXT carrying the vocabulary's own words,
        // paired facets folded as "a/b".
        public static List<string> SplitWords(string stored, IList<string> vocab)
        {
            List<string> words = new List<string>();
            if (string.IsNullOrWhiteSpace(stored)) return words;
            // Both ',' and ';' separate words. Empty pieces and pieces that are only blanks are
            // skipped.
            foreach (string piece0 in stored.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string piece = piece0.Trim();
                if (piece.Length == 0) continue;
                // A piece stays whole when the vocabulary holds it (ignoring case) or when it has
                // no '/'. Otherwise it is split on '/' as a folded pair of facets. For example,
                // with no matching vocabulary word, "Red/White, Pink" gives [Red, White, Pink].
                string[] parts = (vocab != null && vocab.Any(v => string.Equals(v, piece, StringComparison.OrdinalIgnoreCase))) || piece.IndexOf('/') < 0
                    ? new[] { piece }
                    : piece.Split('/').Select(x => x.Trim()).Where(x => x.Length > 0).ToArray();
                foreach (string w in parts)
                    if (!words.Any(x => string.Equals(x, w, StringComparison.OrdinalIgnoreCase))) words.Add(w);
            }
            return words;
        }

        // The vocabulary's words, then any on the card it does not carry (never lose anything).
        public static List<string> WordsOf(IList<string> vocab, IEnumerable<string> on)
        {
            // The vocabulary's words come first, in their own order. Words on the card that the
            // vocabulary lacks follow, in card order, so an old word stays offered and can be
            // kept.
            List<string> words = new List<string>(vocab ?? new string[0]);
            foreach (string w in on ?? new string[0])
                if (!words.Any(x => string.Equals(x, w, StringComparison.OrdinalIgnoreCase))) words.Add(w);
            return words;
        }

        // The picked words in the VOCABULARY's own order, joined — order is never a choice.
        public static string JoinWords(IEnumerable<string> words, IEnumerable<string> on)
        {
            List<string> onl = (on ?? new string[0]).ToList();
            // The output order follows `words`, and `on` only filters it. A picked word missing
            // from `words` is not written.
            return PlantFields.Join((words ?? new string[0]).Where(w => onl.Any(x => string.Equals(x, w, StringComparison.OrdinalIgnoreCase))));
        }

        // ---- WATER: the stored group or the rule ----

        // The group the page SHOWS: the stored group, else the rule's. A rule the
        // page cannot name answers the WORD THE PAGE NAMES (`Groups` and `ByWords`), never
        // a string of its own that a vocabulary could change; and none at all names the OS's own checkbox ∪ rule, which says plainly
        // that this plant's group is not chosen.
        public struct WaterState { public string Label; public bool ByRule, Yours; }
        public static WaterState Water(string stored, string ruleLabel)
        {
            string s = (stored ?? "").Trim();
            // A non-blank stored group wins and is the user's own. Otherwise the rule's label is
            // shown and marked ByRule; an empty rule label stays empty.
            return s.Length > 0
                ? new WaterState { Label = s, ByRule = false, Yours = true }
                : new WaterState { Label = (ruleLabel ?? "").Trim(), ByRule = true, Yours = false };
        }

        public static string RuleGroup(string shelfName, IDictionary<string, string> props)
        {
            // The rule is asked on a case-blind copy with water_group cleared, so it answers from
            // the shelf and the other properties and not from the stored group. The caller's
            // dictionary is never changed.
            Dictionary<string, string> copy = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (props != null) foreach (KeyValuePair<string, string> kv in props) copy[kv.Key] = kv.Value;
            copy["water_group"] = "";
            return WaterNeed.GroupLabel(shelfName, copy);
        }

        public static string WaterNote(bool yours, string shelfName)
        {
            if (yours) return "Your group, stored on this card. Back to the Rule follows the shelf and height again.";
            string s = (shelfName ?? "").ToLowerInvariant();
            // Shelf names containing "tree" or "shrub", in any case, get the mature-height
            // wording.
            bool byHeight = s.Contains("tree") || s.Contains("shrub");
            return "From the shelf" + (byHeight ? " and the mature height" : "") + ", by the water group rule. Change it only when the rule is wrong for this plant.";
        }

        // ---- THE GENUS AND THE PUBLIC NAME: THE NAME HOLDS THE UNIQUENESS ----

        // Three answers, three colours: nothing yet, free, taken (the caller holds the lookup).
        public enum NameState { Off, Free, Taken }

        // `exists` is the caller's lookup of a name on a shelf (`LibraryPlant.ExistsOnShelf`)
        // and may throw in a trial run, so a lookup that failed is treated as a name that
        // was never there: the Figure's drawing and the OS's record never take back a word
        // they are wrong.
        public static NameState CheckName(string genus, string species, string shelfId, Func<string, string, bool> exists)
        {
            string name = PlantFields.ComposeName(genus, species);
            // An empty composed name gives Off without calling the lookup.
            if (name.Length == 0) return NameState.Off;
            bool taken = false;
            // A lookup that throws is logged through Fault.Note and counted as not taken. A null
            // `exists` also gives Free.
            try { taken = exists != null && exists(shelfId, name); }
            catch (Exception e) { Fault.Note("PlantEditLayout.CheckName — the shelf was not asked", e); }
            return taken ? NameState.Taken : NameState.Free;
        }

        // Under the NAME field: the rule out in one line, whether the name is free (the
        // INDEX decides, never the file name) and, if not, where the other one lives.
        public static string NameLine(NameState st, string name, string shelfName)
        {
            if (st == NameState.Off) return "Genus and species make the name.";
            if (st == NameState.Taken) return "✕ There is already a " + name + " on the " + shelfName + " shelf.";
            return "✓ " + name + " · no plant of that name on the " + shelfName + " shelf yet.";
        }

        // Three essentials the user has given, of four. The rule's own sentence: what is NOT
        // set is said with the rule's own word, not as a hole in the arithmetic.
        public static int EssentialsFilled(bool shelf, string genus, string species, string commonName, bool photo)
        {
            int n = 0;
            if (shelf) n++;
            // The name counts as one essential, so the count runs 0 to 4.
            if (PlantFields.ComposeName(genus, species).Length > 0) n++;
            if (!string.IsNullOrWhiteSpace(commonName)) n++;
            if (photo) n++;
            return n;
        }

        // The problem with saving, if there is one. `screen` names which door to point at
        // (the caller goes there rather than only complaining), or is null for "confirm
        // the name and keep it".
        public static string SaveProblem(string genus, string species, System.Collections.Generic.IDictionary<string, string> props,
                                         string rootText, bool nameMoves, bool taken, string shelfName, out string screen)
        {
            return SaveProblem(genus, species, props, rootText, nameMoves, taken, shelfName, "m", out screen);
        }

        // The file imperial: the data ROOM's own gate, so the card and the rows say the same.

        public static string SaveProblem(string genus, string species, System.Collections.Generic.IDictionary<string, string> props,
                                         string rootText, bool nameMoves, bool taken, string shelfName, string unit, out string screen)
        {
            screen = null;
            string name = PlantFields.ComposeName(genus, species);
            string attribute;
            // The checks run in this order: name, then the numeric size keys, then root depth,
            // then a taken name. Only the first problem is returned, with `screen` set to "name"
            // or "size" so the caller can go to it.
            if (name.Length == 0) { screen = "name"; return PlantEditLayout.NeedsAName; }
            foreach (string key in PlantEditLayout.YoursToFill)
            {
                // A key that is absent, or blank after trimming, is not checked. Only text present
                // and not parsing as an invariant-culture number fails. For example, "1,5" fails,
                // while "1.5" and "1e2" pass.
                if (props == null || !props.TryGetValue(key, out attribute)) continue;
                attribute = (attribute ?? "").Trim();
                double n;
                if (attribute.Length > 0 && !double.TryParse(attribute, NumberStyles.Float, CultureInfo.InvariantCulture, out n))
                { screen = "size"; return PlantEditLayout.LabelOf(key) + " must be a number: \"" + attribute + "\" is not."; }
            }
            if (!RootDepthOk(rootText, unit)) { screen = "size"; return RootDepthProblemIn(unit); }
            // A taken name blocks saving only when the name is moving. A card keeping its own name
            // is never refused over itself.
            if (nameMoves && taken) { screen = "name"; return "There is already a " + name + " on the " + shelfName + " shelf."; }
            return null;
        }

        // Every text these screens show, for the glossary test. The
        // screens are clamped at their own line width, so the strings are the
        // contract: an unlisted line on a screen is a test failure, not a scar
        // somebody spots two windows away.
        public static System.Collections.Generic.IEnumerable<string> AllTexts()
        {
            foreach (var kv in Labels) yield return kv.Value;
            foreach (Screen s in System.Linq.Enumerable.Concat(Rail(PlantEditDoor.Add), new[] { Own }))
            {
                yield return s.Name;
                yield return s.Hint;
                yield return AdvancedAdds(s, PlantEditDoor.Library);
                yield return AdvancedAdds(s, PlantEditDoor.Project);
                foreach (Screen g in s.Subs) { yield return g.Name; yield return g.Hint; }
            }
            foreach (string u in PlantUnits.All)
            {
                foreach (string id in new[] { RowHeight, RowSpread, RowRoot })
                {
                    yield return RangeNote(id, "", u);
                    yield return RangeNote(id, "7", u);
                    yield return RangeNote(id, "Indefinite", u);
                }
                yield return RootDepthProblemIn(u);
                yield return PotHint(u);
                yield return PotNote(u);
            }
            yield return TouchingNote;
            yield return ByNumberNote;
            foreach (string w in SpacingWords) yield return w;
            // These sample calls put the known-spread line and the no-spread line into the
            // glossary.
            yield return TouchingFigure(new Dictionary<string, string> { { "mature_spread_m", "2" } });
            yield return TouchingFigure(new Dictionary<string, string>());
            yield return WaterNote(true, "Tree");
            yield return WaterNote(false, "Tree");
            yield return WaterNote(false, "Palms");
            yield return NeedsAName;
            yield return RootDepthProblem;
            // The three NameLine states use placeholder names so that each fixed wording is listed
            // once.
            yield return NameLine(NameState.Off, "", "");
            yield return NameLine(NameState.Taken, "X y", "Tree");
            yield return NameLine(NameState.Free, "X y", "Tree");
        }
        /// <summary>
        /// These are the two spacing words the glossary lists alongside the notes above.
        /// </summary>
        public static readonly string[] SpacingWords = new[] { "By Number", "Touching" };

        // ----- no source in what the user is SHOWN -
        // The bottom line's own four field names: it tells the user what a
        // selection IS, not what it came from.
        public static readonly string[][] WindScenes = new[]
        {
            new[] { "Non-resistant", "needs shelter from wind" },
            new[] { "Semi-resistant", "takes some wind" },
            new[] { "High-resistant", "takes open, windy ground" },
        };

        // ---- APPROVAL: THE SOURCE WORDS THE CARD NEVER SHOWS ----

        // The words this card must never show: the book, the taxonomy, the
        // catalogue column — which are GAMEKEEPING, not anything the card has to say.
        public static readonly string[] SourceWords = new[] { "book", "AUB", "taxonomy", "Figure 6", "source", "guidebook", "Al-Azhar", "Ben-Salem", "landscapeplants" };

        // The distinct source words a piece of screen text mentions, in first-listed
        // order, matched whole and case-blind (SourceWords) — the trace's one reading.
        public static System.Collections.Generic.List<string> SourceWordsIn(string text)
        {
            List<string> found = new List<string>();
            if (string.IsNullOrEmpty(text)) return found;
            foreach (string w in SourceWords)
            {
                // A source word matches only when no letter or underscore comes before it and no
                // underscore follows it, ignoring case. Each word is reported once, in SourceWords
                // order.
                if (Regex.IsMatch(text, "(?<![A-Za-z_])" + Regex.Escape(w) + "(?!_)", RegexOptions.IgnoreCase))
                    found.Add(w);
            }
            return found;
        }
    }
}
