/*
 * Describes the plant record: section names, word lists, and a table of Field descriptors whose
 * kind and flags can be changed after construction by chained modifiers. Seed filters that table
 * into key and label pairs, and SeedKeysSql turns those keys into a quoted SQL list. The name
 * helpers use the NameFixes pairs to correct known misspelt botanical names in single names and in
 * free text. Split, Join, Months and MonthsText convert between stored strings and value lists;
 * Split checks every field's vocabulary so that words containing a slash stay whole. NumText and
 * NumOr read stored numbers with the invariant culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace LandscapeSuite.Core
{
    /// <summary>The plant record's fields: which section they sit in, what kind of value
    /// they hold, and what words are offered for them.</summary>
    public static class PlantFields
    {
        /// <summary>
        /// Section titles; each Field's Section holds one of these, and Seed and SectionNote
        /// compare against them by string value, so renaming one changes the stored section text
        /// too.
        /// </summary>
        public const string Names = "Names";
        public const string Size = "Size and habit";
        public const string Description = "Description";
        public const string Leaf = "The leaf";
        public const string Flowers = "Flowers and fruit";
        public const string Conditions = "Conditions";
        public const string Uses = "Uses and warnings";
        public const string Provenance = "Provenance";

        /// <summary>
        /// These three values are the same literals as the entries of Regions below, so any change
        /// has to be made in both places.
        /// </summary>
        public const string RegionEgypt = "Local (Egypt)";
        public const string RegionGulf = "Gulf";
        public const string RegionLevant = "Levant (AUB)";

        public static readonly string[] SeasonWords =
            { "Spring", "Summer", "Fall", "Winter", "Year Round" };

        /// <summary>
        /// When this array is passed to a Field constructor it goes in as the params array itself,
        /// so the field's Vocab is this same array object and not a copy.
        /// </summary>
        public static readonly string[] LeafShapes = new[]
        {
            "Awl", "Cordate", "Deltoid", "Fan", "Lanceolate", "Linear", "Needle",
            "Oblanceolate", "Oblong", "Obovate", "Orbiculate", "Oval", "Ovate", "Rhomboid",
            "Scale", "Spatulate", "Star", "Sword Shaped",
            "Sagittate - Arrow",
        };

        public static readonly string[] LeafMargins = new[]
        {
            "Entire", "Serrate", "Serrulate", "Double Serrate", "Dentate", "Crenate",
            "Undulate", "Lobate", "Cleft", "Parted", "Incised", "Ciliate", "Pectinate",
            "Revolute", "Spiny", "Terminal Spine",
        };

        public static readonly string[] LeafTypes = new[]
        {
            "Simple", "Bipinnately compound", "Even Pinnately compound",
            "Odd Pinnately compund", "Palmately Compound", "Trifoliate", "Costapalmate",
        };

        public static readonly string[] LeafVenations = new[]
        {
            "Pinnate", "Parallel", "Palmate", "Nearly Invisible", "Brachidodrome", "Reticualte",
            "Bowed",
        };

        public static readonly string[] LeafArrangements = new[] { "Alternate", "Opposite", "Spiral", "Whorled" };

        /// <summary>
        /// "Blue/Blue-green" stays one word in Split because IsOfferedWord finds it here; a list
        /// without it would break into "Blue" and "Blue-green". Two leaf colour fields share this
        /// array.
        /// </summary>
        public static readonly string[] LeafColours = new[]
        {
            "Blue/Blue-green", "Green", "Purple", "Red", "Silver", "Variegated", "Yellow",
            "Bronze", "Burgundy", "Orange", "Blue", "Brown", "White", "Pink", "Black", "Grey",
        };

        public static readonly string[] FlowerColours = new[]
        {
            "Blue", "Brown", "Green", "Orange", "Pink", "Purple", "Red", "White", "White/Creamy", "Yellow",
        };

        public static readonly string[] FruitColours = new[]
        {
            "Black", "Blue", "Brown", "Gray", "Green", "Orange", "Pink", "Purple", "Red", "White", "Yellow",
        };

        /// <summary>
        /// Several entries contain "/" ("Cut Flowers / Arrangements", "Water/Rain Garden"). Split
        /// keeps them whole only because they appear in this list.
        /// </summary>
        public static readonly string[] Usages = new[]
        {
            "Specimen", "Hedge", "Screen", "Street", "Ground cover", "Mass Planting",
            "Border Plant", "Container", "Indoor", "Shade", "Windbreak", "Erosion control",
            "Edible", "Medicinal", "Cut Flowers / Arrangements", "Pollution Tolerant / Urban",
            "Wildlife", "Reclamation", "Rock Garden", "Green Wall", "Water/Rain Garden",
            "Sports Field", "Bonsai", "Topiary", "Espalier", "Trellis", "Balcony",
            "Native to Lebanon",
        };

        public static readonly string[] Regions = new[] { "Local (Egypt)", "Gulf", "Levant (AUB)" };

        /// <summary>
        /// Chips is set by the vocabulary constructor, and Icons and Colours replace it through the
        /// modifiers. The other kinds are passed directly to the plain constructor.
        /// </summary>
        public enum Kind { Text, Long, Num, Chips, Months, Hidden, Icons, Colours, Seasons, YesNo }

        /// <summary>
        /// Order matters: Seed emits keys in this order. Get returns the first key that matches
        /// case-insensitively, so keys should stay unique regardless of case. Every Vocab here also
        /// decides which slash-containing words Split keeps whole.
        /// </summary>
        public static readonly Field[] All = new[]
        {
            // Identity
            new Field(Names, "genus", "Genus", Kind.Text),
            new Field(Names, "species", "Species", Kind.Text),
            new Field(Names, "botanical_name", "Botanical name", Kind.Hidden),
            new Field(Names, "common_name", "Common name", Kind.Text),
            new Field(Names, "arabic_name", "Arabic name", Kind.Text),
            new Field(Names, "aub_Family", "Family", Kind.Text).Aub(),
            new Field(Names, "code", "Code", Kind.Text),
            new Field(Names, "synonym", "Synonym", Kind.Text),
            new Field(Names, "aub_Varieties", "Varieties", Kind.Text).Aub(),

            // Size and form
            new Field(Size, "mature_height_min_m", "Mature height, from (m)", Kind.Num),
            new Field(Size, "mature_height_m", "Mature height, to (m)", Kind.Num),
            new Field(Size, "height_text", "Height, in words", Kind.Text),
            new Field(Size, "mature_spread_min_m", "Mature spread, from (m)", Kind.Num),
            new Field(Size, "mature_spread_m", "Mature spread, to (m)", Kind.Num),
            new Field(Size, "spread_text", "Spread, in words", Kind.Text),
            new Field(Size, "install_height_m", "Installation height (m)", Kind.Num),
            new Field(Size, "install_spread_m", "Installation spread (m)", Kind.Num),
            new Field(Size, "root_depth_min_m", "Root depth, from (m)", Kind.Num),
            new Field(Size, "root_depth_max_m", "Root depth, to (m)", Kind.Num),
            new Field(Size, "clear_stem_m", "Clear stem (m)", Kind.Num),
            new Field(Size, "growth_rate", "Growth rate", false,
                "V. slow", "Slow", "Moderate", "Fast", "V. fast"),
            new Field(Size, "aub_TimeToFullGrowth", "Age at maturity", false,
                "2 to 5 Years", "5 to 10 Years", "10 to 20 Years", "20 to 50 Years", "More than 50 Years").Aub(),
            new Field(Size, "aub_LifeSpan", "Life span", false,
                "Less than 25", "25-50 years", "More than 50").Aub(),
            new Field(Size, "aub_TypeOfPlants", "Plant form", true,
                "Tree", "Shrub", "Palm", "Vine", "Herbaceous", "Grass", "Cactus", "Succulent", "Bulb")
                .Icons("type").Aub(),
            new Field(Size, "aub_PlantShapes", "Canopy shape", true,
                "Round", "Oval", "Upright", "Spreading", "Vase",
                "Pyramidal", "Columnar", "Weeping", "Palm")
                .Icons("shape").Aub(),
            new Field(Size, "aub_LeafPersistance", "Leaf habit", false,
                "Evergreen", "Semi Evergreen", "Deciduous").Aub(),
            new Field(Size, "aub_LifeCycle", "Life cycle", false,
                "Perennial", "Annual", "Biennial").Aub(),
            new Field(Size, "form", "Form", Kind.Long),

            // Description
            new Field(Description, "design_use", "Design use and value", Kind.Long),
            new Field(Description, "foliage", "Foliage", Kind.Long),
            new Field(Description, "flowers", "Flowers", Kind.Long),
            new Field(Description, "fruits_propagation", "Fruits and propagation", Kind.Long),
            new Field(Description, "roots", "Roots", Kind.Long),
            new Field(Description, "aroma", "Aroma", Kind.Text),
            new Field(Description, "bark_trunk", "Bark and trunk", Kind.Text),
            new Field(Description, "remarks", "Remarks", Kind.Long),

            // The leaf
            new Field(Leaf, "aub_LeafShape", "Shape", true, LeafShapes).Icons("lshape").Aub(),
            new Field(Leaf, "aub_LeafMargins", "Margin", true, LeafMargins).Icons("lmargin").Aub(),
            new Field(Leaf, "aub_LeafType", "Type", false, LeafTypes).Icons("ltype").Aub(),
            new Field(Leaf, "aub_LeafVenation", "Venation", false, LeafVenations)
                .Icons("lven").Aub(),
            new Field(Leaf, "aub_LeafArrangement", "Arrangement", false, LeafArrangements)
                .Icons("larr").Aub(),
            new Field(Leaf, "aub_GrowingSeasonColors", "Colour, growing", true, LeafColours)
                .Colours("leaf").Aub(),
            new Field(Leaf, "aub_ChanginSeasonColors", "Colour, changing", true, LeafColours)
                .Colours("leaf").Aub(),
            new Field(Leaf, "aub_LeafTextures", "Texture", true,
                "Coarse", "Fine", "Medium", "Glossy", "Hairy", "Leathery", "Rough", "Smooth",
                "Waxy", "Fleshy/Juicy").Aub(),
            new Field(Leaf, "aub_LeafLength", "Length", false,
                "Less than 5", "5 - 10 cm", "10 - 20", "20 - 30", "30 - 50", "50 - 80", "Over 80 cm")
                .Aub(),
            new Field(Leaf, "aub_LeafScent", "Scent", false, "No Fragance", "Pleasant", "Unpleasant").Aub(),

            // flowers and fruit
            new Field(Flowers, "aub_FlowerColors", "Flower colour", true, FlowerColours)
                .Colours("flower").Aub(),
            new Field(Flowers, "aub_FlowerSeasons", "Flowering time", Kind.Seasons).Aub(),
            new Field(Flowers, "aub_FlowerSizeRange", "Flower size", false,
                "0 - 1.5", "1.5 - 3", "3 - 7", "7 - 10", "10 - 20", "Over 20").Aub(),
            new Field(Flowers, "aub_FlowerType", "Flower type", false,
                "Solitary", "Raceme", "Panicle", "Spike", "Cyme", "Catkin", "Capitulum", "Umbel",
                "Corymb", "Spadix").Aub(),
            new Field(Flowers, "aub_FlowerScent", "Flower scent", false,
                "No Fragance", "Pleasant", "Unpleasant").Aub(),
            new Field(Flowers, "aub_FlowerShowiness", "Showy flowers", Kind.YesNo).Aub(),
            new Field(Flowers, "aub_FruitColors", "Fruit colour", true, FruitColours)
                .Colours("fruit").Aub(),
            new Field(Flowers, "aub_FruitSeasons", "Fruiting time", Kind.Seasons).Aub(),
            new Field(Flowers, "aub_FruitType", "Fruit type", false,
                "Berry", "Capsule", "Drupe", "Legume", "Samara", "Cones", "Nut", "Follicle", "Pome",
                "Achene/Akene", "Acorn", "Dry", "Fleshy", "Caryopsis/Grain", "Schizocarp",
                "Aggregate", "Hesperidium").Aub(),
            new Field(Flowers, "aub_FruitSizeRanges", "Fruit size", false,
                "0 - 1.5", "1.5 - 3", "3 - 7", "7 - 10", "10 - 20", "Over 20 cm").Aub(),
            new Field(Flowers, "aub_FruitShowiness", "Showy fruit", Kind.YesNo).Aub(),
            new Field(Flowers, "aub_EdibleParts", "Edible parts", true,
                "None", "Fruit", "Leaves", "Seeds", "Flowers", "Roots", "Stem").Aub(),
            new Field(Flowers, "aub_Propagations", "Propagation", true,
                "Seed", "Cutting", "Division", "Layering", "Grafting", "Offset", "Bulb", "Spores").Aub(),
            new Field(Flowers, "bloom_months", "Bloom months", Kind.Months),

            // conditions
            new Field(Conditions, "habitat", "Habitat", Kind.Text),
            new Field(Conditions, "soil", "Soil", Kind.Text),
            new Field(Conditions, "aub_RequiredSoil", "Soil type", true,
                "Clay", "Loam", "Sand").Icons("soil").Aub(),
            new Field(Conditions, "aub_RequiredSoilPh", "Soil pH", true,
                "Acidic", "Neutral", "Alkaline").Aub(),
            new Field(Conditions, "water_category", "Water", true,
                "Minimum", "Low", "Moderate", "High", "Submerged").Icons("water"),
            new Field(Conditions, "wind", "Wind", false,
                "Non-resistant", "Semi-resistant", "High-resistant"),
            new Field(Conditions, "sun", "Sun", true,
                "Full Sun", "Partial Sun", "Partial Shade", "Full Shade")
                .Icons("sun"),
            new Field(Conditions, "salinity", "Salinity", false,
                "Intolerant", "Poor", "L. tolerance", "M. tolerance", "Moderate",
                "H. tolerance", "Tolerant", "Good")
                .Icons("salt"),
            new Field(Conditions, "drought", "Drought", false,
                "Intolerant", "L. tolerance", "M. tolerance", "H. tolerance", "Tolerant"),
            new Field(Conditions, "aub_FrostTolerant", "Frost tolerant", Kind.YesNo).Aub(),
            new Field(Conditions, "aub_HeatTolerant", "Heat tolerant", Kind.YesNo).Aub(),
            new Field(Conditions, "water_group", "Water group", false,
                "Palms", "Palm-like", "Large trees", "Small trees", "Large shrubs",
                "Shrubs", "Groundcovers", "Ornamental grass", "Climbers",
                "Succulents and cacti", "Lawn"),

            // uses and warnings
            new Field(Uses, "aub_Usages", "Landscape use", true, Usages).Aub(),
            new Field(Uses, "aub_Pests", "Pests", Kind.Text).Aub(),
            new Field(Uses, "aub_Diseases", "Diseases", Kind.Text).Aub(),
            new Field(Uses, "aub_PruningRequirement", "Pruning", false,
                "No pruning at all", "Little needed, to develop a strong structure",
                "Needed, to develop a strong structure", "Regular").Aub(),
            new Field(Uses, "aub_Toxicity", "Toxic", Kind.YesNo).Aub(),
            new Field(Uses, "thorny", "Thorny", Kind.YesNo),
            new Field(Uses, "aub_InvasivePotential", "Invasive", Kind.YesNo).Aub(),
            new Field(Uses, "aub_Littering", "Litters", Kind.YesNo).Aub(),

            // provenance — where the record came from
            new Field(Provenance, "region", "Region", Kind.Hidden),
            new Field(Provenance, "source", "Source", Kind.Hidden),
            new Field(Provenance, "source_page", "Source page", Kind.Hidden),
        };

        /// <summary>Known misspelt botanical names and their corrections.</summary>
        public static readonly string[][] NameFixes =
        {
            new[] { "Nelumbo nuciferue", "Nelumbo nucifera" },
            new[] { "Thalia deabata", "Thalia dealbata" },
        };

        // The four slots of a species' set of photographs.
        public static readonly string[] PhotoSlots =
            { "Plant", "Leaves", "Flower", "Fruit · detail" };

        /// <summary>
        /// A mutable descriptor. The modifiers Icons, Colours and Aub change it in place and return
        /// the same instance, so they can be chained inside the All initializer; whichever of Icons
        /// or Colours runs last sets the final Kind.
        /// </summary>
        public sealed class Field
        {
            /// <summary>
            /// The lookup key. Get matches it ignoring case, and Seed and SeedKeysSql output it
            /// unchanged.
            /// </summary>
            public string Key;
            public string Label;
            public string Section;
            public Kind Kind;
            /// <summary>
            /// Null for fields built with the plain Kind constructor; IsOfferedWord skips those
            /// fields.
            /// </summary>
            public string[] Vocab;
            public bool Multi;     // chips that hold a list
            /// <summary>
            /// Set only by Icons; null on every other field.
            /// </summary>
            public string IconGroup;
            /// <summary>
            /// Set only by Colours; null on every other field.
            /// </summary>
            public string ColourKind;

            /// <summary>AUB's own column, kept for the record but left out of the seed.</summary>
            public bool NoColumn;

            /// <summary>
            /// Leaves Vocab, IconGroup and ColourKind null, and Multi and NoColumn false.
            /// </summary>
            public Field(string section, string key, string label, Kind kind)
            {
                Section = section;
                Key = key;
                Label = label;
                Kind = kind;
            }

            /// <summary>
            /// Kind is always Chips here. The params array becomes Vocab, so passing a named array
            /// such as LeafShapes shares that array.
            /// </summary>
            public Field(string section, string key, string label, bool multi, params string[] vocab)
            {
                Section = section;
                Key = key;
                Label = label;
                Kind = Kind.Chips;
                Multi = multi;
                Vocab = vocab;
            }

            /// <summary>
            /// Switches the kind to Icons but keeps the Vocab and Multi that the constructor set,
            /// so the field still offers the same words.
            /// </summary>
            public Field Icons(string group)
            {
                Kind = Kind.Icons;
                IconGroup = group;
                return this;
            }

            /// <summary>
            /// Forces Multi to true whatever the constructor received, so a colour field always
            /// holds a list.
            /// </summary>
            public Field Colours(string kind)
            {
                Kind = Kind.Colours;
                ColourKind = kind;
                Multi = true;
                return this;
            }

            /// <summary>Marks the field as AUB's column: kept for the record, but the seed
            /// leaves it out (<see cref="Seed"/>).</summary>
            public Field Aub()
            {
                NoColumn = true;
                return this;
            }
        }

        /// <summary>The key and label of every field the seed puts in, in <see cref="All"/>'s
        /// order — everything but Provenance and AUB's columns.</summary>
        public static string[,] Seed()
        {
            // Two lists are used because the number of kept fields is known only after filtering;
            // the rows are then copied into a fixed-size array.
            var names = new List<string>();
            var labels = new List<string>();
            // Keeps Hidden fields outside Provenance. For example, botanical_name is kept (row 3
            // after genus and species), while aub_Family is skipped because Aub set NoColumn.
            foreach (var f in All)
                if (f.Section != Provenance && !f.NoColumn)
                {
                    names.Add(f.Key);
                    labels.Add(f.Label);
                }
            // Row i holds the key in column 0 and the label in column 1, in the same order as the
            // kept entries of All.
            var pairs = new string[names.Count, 2];
            for (int i = 0; i < names.Count; i++)
            {
                pairs[i, 0] = names[i];
                pairs[i, 1] = labels[i];
            }
            return pairs;
        }

        /// <summary>The seed's keys as a comma-separated list of quoted SQL strings.</summary>
        public static string SeedKeysSql()
        {
            // Builds the list from Seed, so it follows the same filter and order.
            var sql = new StringBuilder();
            var pairs = Seed();
            // Each key is wrapped in single quotes with embedded quotes doubled, and a bare comma
            // separates keys: 'genus','species','botanical_name',… An empty seed gives "".
            for (int i = 0; i < pairs.GetLength(0); i++)
                sql.Append(i == 0 ? "" : ",").Append('\'').Append(pairs[i, 0].Replace("'", "''")).Append('\'');
            return sql.ToString();
        }

        /// <summary>
        /// Linear scan of All. Returns null for an unknown key; a null key never matches because
        /// every key is non-null.
        /// </summary>
        public static Field Get(string key)
        {
            foreach (var f in All)
                if (string.Equals(f.Key, key, StringComparison.OrdinalIgnoreCase)) return f;
            return null;
        }

        /// <summary>Genus and species joined into the botanical name.</summary>
        public static string ComposeName(string genus, string species)
        {
            // Null counts as empty and both parts are trimmed. (" Delonix ", null) gives
            // "Delonix", and two blanks give "".
            string g = (genus ?? "").Trim(), s = (species ?? "").Trim();
            if (g.Length == 0) return s;
            if (s.Length == 0) return g;
            return g + " " + s;
        }

        /// <summary>The note for a section's values — what they are measured in or drawn from.</summary>
        public static string SectionNote(string section)
        {
            // Only Size and Leaf have a note; every other section, including an unknown one, gets
            // null.
            if (section == Size) return "metres";
            if (section == Leaf) return "AUB's vocabulary";
            return null;
        }

        /// <summary>The corrected name if <paramref name="name"/> is one of the known bad
        /// ones, otherwise the name itself.</summary>
        public static string FixName(string name)
        {
            // Only the trimmed copy is used for comparison. A match returns the stored correction,
            // so " thalia deabata " gives "Thalia dealbata". No match returns the original
            // argument untrimmed, and null comes back as null.
            var n = (name ?? "").Trim();
            foreach (var p in NameFixes)
                if (string.Equals(n, p[0], StringComparison.OrdinalIgnoreCase)) return p[1];
            return name;
        }

        /// <summary>
        /// True when the name already equals a corrected spelling, ignoring case and surrounding
        /// whitespace; misspelt forms return false.
        /// </summary>
        public static bool IsCorrectedName(string name)
        {
            var n = (name ?? "").Trim();
            foreach (var p in NameFixes)
                if (string.Equals(n, p[1], StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>Writes a bad name as it has been fixed wherever it shows up in a text.
        /// With <paramref name="onItsOwnCard"/> the species word is corrected on its own too.</summary>
        public static string FixText(string text, bool onItsOwnCard)
        {
            // Null or empty text is returned as is.
            if (string.IsNullOrEmpty(text)) return text;
            var s = text;
            foreach (var p in NameFixes)
            {
                // Splits each pair at its first space into genus and the rest. A pair without a
                // space on either side is skipped by the next check.
                var from = p[0].Split(new[] { ' ' }, 2);
                var to = p[1].Split(new[] { ' ' }, 2);
                if (from.Length != 2 || to.Length != 2) continue;
                // A cheap substring test skips the regex work when the misspelt species word does
                // not appear anywhere.
                if (s.IndexOf(from[1], StringComparison.OrdinalIgnoreCase) < 0) continue;
                // Both parts are escaped so that any regex characters in a name match literally.
                // In the replacements, ${1} keeps the genus exactly as written (case and spacing)
                // and only the species word is replaced.
                var a = Regex.Escape(from[0]);
                var b = Regex.Escape(from[1]);
                // Genus and species written out: "Delonix regia", and "Existing: Delonix regia".
                s = Regex.Replace(s, @"\b(" + a + @"\s+)" + b + @"\b", "${1}" + to[1],
                    RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
                // The genus abbreviated: "S. schweinfurthia".
                s = Regex.Replace(s, @"\b(" + Regex.Escape(from[0].Substring(0, 1)) + @"\.\s*)" + b + @"\b",
                    "${1}" + to[1], RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
                // With the flag set, the bare species word is also replaced anywhere, for example
                // "deabata" alone becomes "dealbata". Without it, only forms preceded by the genus
                // or its initial change.
                if (onItsOwnCard)
                    s = Regex.Replace(s, @"\b" + b + @"\b", to[1], RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            }
            // Returns the original instance when no replacement changed the content; string
            // equality here compares values.
            return s == text ? text : s;
        }

        // ----------------------------------------------- multi-value fields

        /// <summary>Splits the stored list — separated by ",", "/" or ";" — into its words,
        /// each once.</summary>
        public static List<string> Split(string multi)
        {
            // Null or blank input gives an empty list, never null.
            var list = new List<string>();
            if (string.IsNullOrWhiteSpace(multi)) return list;
            // Slash counts as a separator too, except within an offered vocabulary word that itself
            // holds "/" (such as "Blue/Blue-green" or "White/Creamy"), which is kept whole so it
            // matches its chip.
            var parts = new List<string>();
            // Commas and semicolons split first. Each trimmed piece found in any field's
            // vocabulary stays whole, and others split again on "/". "Blue/Blue-green, Red/White;
            // red" gives pieces "Blue/Blue-green", "Red", "White", "red".
            foreach (var piece in multi.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
                if (IsOfferedWord(piece.Trim())) parts.Add(piece);
                else parts.AddRange(piece.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries));
            // Pieces are trimmed and compared case-insensitively, keeping the first spelling in
            // order. The example above ends as ["Blue/Blue-green", "Red", "White"].
            foreach (var p in parts)
            {
                var w = p.Trim();
                if (w.Length == 0) continue;
                bool dup = false;
                foreach (var x in list) if (string.Equals(x, w, StringComparison.OrdinalIgnoreCase)) { dup = true; break; }
                if (!dup) list.Add(w);
            }
            return list;
        }

        /// <summary>
        /// Searches every field's vocabulary rather than one field's, so a word offered by any
        /// field is kept whole in Split.
        /// </summary>
        private static bool IsOfferedWord(string w)
        {
            foreach (var f in All)
                if (f.Vocab != null)
                    foreach (var v in f.Vocab)
                        if (string.Equals(v, w, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>Joins the words with "," and a space, skipping blank ones.</summary>
        public static string Join(IEnumerable<string> words)
        {
            // Null and whitespace-only words are skipped (IsNullOrWhiteSpace covers null), and the
            // rest are trimmed. Duplicates are not removed here.
            var sb = new StringBuilder();
            foreach (var w in words)
            {
                if (string.IsNullOrWhiteSpace(w)) continue;
                if (sb.Length > 0) sb.Append(", ");
                sb.Append(w.Trim());
            }
            return sb.ToString();
        }

        // ----------------------------------------------- months

        /// <summary>Reads the stored bloom months, numbers 1 to 12; anything else is skipped.</summary>
        public static HashSet<int> Months(string csv)
        {
            // Space and "/" also separate, besides "," and ";". Non-numbers and values outside
            // 1–12 are dropped, and duplicates collapse: "3, 4;4/13 x" gives {3, 4}.
            var set = new HashSet<int>();
            if (string.IsNullOrWhiteSpace(csv)) return set;
            foreach (var p in csv.Split(new[] { ',', ' ', ';', '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int m;
                if (int.TryParse(p.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out m) && m >= 1 && m <= 12)
                    set.Add(m);
            }
            return set;
        }

        /// <summary>
        /// Sorts ascending and joins with a bare comma: {12, 3, 4} gives "3,4,12", and an empty set
        /// gives "". This is the order Months reads back.
        /// </summary>
        public static string MonthsText(HashSet<int> months)
        {
            var l = new List<int>(months);
            l.Sort();
            var sb = new StringBuilder();
            foreach (var m in l)
            {
                if (sb.Length > 0) sb.Append(',');
                sb.Append(m.ToString(CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }

        // ----------------------------------------------- numbers

        public static string NumText(string stored)
        {
            // Parses with the invariant culture, which allows a sign, a decimal point and an
            // exponent but not thousands separators. "2,5" fails and comes back trimmed as "2,5",
            // and null comes back as "".
            double d;
            if (!double.TryParse((stored ?? "").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out d))
                return (stored ?? "").Trim();
            // "0.##" rounds to at most two decimals and drops trailing zeros: "2.50" gives "2.5",
            // "3.456" gives "3.46", "1e1" gives "10".
            return d.ToString("0.##", CultureInfo.InvariantCulture);
        }

        public static double NumOr(string stored, double fallback)
        {
            // Uses the same parse as NumText; null, blank or unreadable text gives the fallback,
            // so NumOr(" ", 0) returns 0.
            double d;
            if (!double.TryParse((stored ?? "").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out d))
                return fallback;
            return d;
        }
    }
}
