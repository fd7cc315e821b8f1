using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using LandscapeSuite.Core;

namespace LandscapeSuite.UI
{
    // The field's little pictures. A card's word is turned into the name of a picture for its
    // group (sun, water, salt, soil, form, shape, the leaf columns), and the picture is an
    // embedded .png, read lazily, once, and kept.
    internal static class PlantIcons
    {
        /// <summary>
        /// Keys are "group_name", matched without regard to case, so "Light_Full" and "light_full"
        /// share one entry. A null value is a real entry meaning the picture is absent.
        /// </summary>
        private static readonly Dictionary<string, BitmapSource> Cache =
            new Dictionary<string, BitmapSource>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// One lock over the whole lookup and load, so two callers asking for the same picture at
        /// once load it only once.
        /// </summary>
        private static readonly object Gate = new object();

        public static BitmapSource Get(string group, string name)
        {
            // Without both parts there is no key to build, and nothing is cached for it.
            if (string.IsNullOrEmpty(group) || string.IsNullOrEmpty(name)) return null;
            string key = group + "_" + name;
            lock (Gate)
            {
                // A picture the assembly does not hold is remembered as absent, so a word with no
                // picture costs one failed lookup, not one a frame.
                BitmapSource hit;
                if (Cache.TryGetValue(key, out hit)) return hit;

                hit = null;
                // A picture that fails to load is noted, and the caller gets none.
                try
                {
                    // The resource name is "aub." + group + "_" + name + ".png"; for example group
                    // "light", name "full" looks up "aub.light_full.png". The lookup is
                    // case-sensitive even though the cache is not.
                    using (var s = typeof(PlantIcons).Assembly.GetManifestResourceStream("aub." + key + ".png"))
                    {
                        if (s != null)
                        {
                            var b = new BitmapImage();
                            b.BeginInit();
                            // OnLoad reads the whole picture before EndInit, so the stream can be
                            // disposed when the using block ends.
                            b.CacheOption = BitmapCacheOption.OnLoad;
                            b.StreamSource = s;
                            b.EndInit();
                            // Frozen so the one cached bitmap can be shared by every Image and
                            // used from any thread.
                            b.Freeze();
                            hit = b;
                        }
                    }
                }
                catch (Exception ex) { Fault.Note("PlantIcons — " + key, ex); }

                // Written even when hit is null, so a missing or failed picture is not tried
                // again.
                Cache[key] = hit;
                return hit;
            }
        }

        // One picture at the given height, or null when there is none.
        public static Image Image(string group, string name, double height)
        {
            BitmapSource b = Get(group, name);
            if (b == null) return null;
            // Uniform keeps the picture's proportions; only the height is fixed, and the width
            // follows from it.
            var i = new Image { Source = b, Height = height, Stretch = Stretch.Uniform };
            RenderOptions.SetBitmapScalingMode(i, BitmapScalingMode.HighQuality);
            return i;
        }

        // ---- words to names ---------------------------------------------------

        private static readonly Dictionary<string, string> Water = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "minimum", "low" }, { "low", "low" },
            { "moderate", "moderate" },
            { "high", "high" }, { "submerged", "high" },
        };

        /// <summary>
        /// Used for both the "light" and "sun" groups.
        /// </summary>
        private static readonly Dictionary<string, string> Sun = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "full sun", "full" }, { "full", "full" },
            { "partial shade", "part" }, { "partial sun", "part" }, { "part", "part" },
            { "full shade", "shade" }, { "shade", "shade" },
        };

        /// <summary>
        /// Several wordings, including abbreviated ones, fall into the same three levels.
        /// </summary>
        private static readonly Dictionary<string, string> Salt = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "intolerant", "low" }, { "l. tolerance", "low" }, { "poor", "low" }, { "low", "low" },
            { "m. tolerance", "moderate" }, { "moderate", "moderate" },
            { "h. tolerance", "high" }, { "tolerant", "high" }, { "good", "high" }, { "high", "high" },
        };

        // Stored leaf types include the misspelt "Odd Pinnately Compund", read as "odd".
        private static readonly Dictionary<string, string> LeafType = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "bipinnately compound", "bi" }, { "even pinnately compound", "even" },
            { "odd pinnately compound", "odd" }, { "odd pinnately compund", "odd" },
            { "palmately compound", "palmately" }, { "simple", "simple" },
            { "trifoliate", "trifoliate" }, { "costapalmate", "costapalmate" },
        };

        /// <summary>
        /// Only the spellings that differ from the picture's name are listed; every other margin
        /// word passes through Key.
        /// </summary>
        private static readonly Dictionary <string, string> LeafMargin = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "lobate", "lobed" }, { "lobed", "lobed" },
        };

        private static readonly Dictionary<string, string> LeafShape = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "sword shaped", "sword" }, { "sword", "sword" },
        };

        /// <summary>
        /// "reticualte" is a stored spelling mapped to the "reticulate" picture; a correctly spelt
        /// "reticulate" reaches the same name through Key.
        /// </summary>
        private static readonly Dictionary<string, string> LeafVenation = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "nearly invisible", "nearlyinvisible" }, { "reticualte", "reticulate" },
        };

        // Both the singular form words and the library's plural group names.
        private static readonly Dictionary<string, string> Form = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "tree", "tree" }, { "shrub", "shrub" }, { "palm", "palm" }, { "vine", "vine" },
            { "grass", "lawn" }, { "herbaceous", "ground-cover" }, { "cactus", "cactus" },
            { "succulent", "cactus" }, { "bulb", "bulb" },
            { "trees", "tree" }, { "palms", "palm" }, { "palm-like", "palm" },
            { "shrubs", "shrub" }, { "hedges", "shrub" }, { "climbers", "vine" },
            { "groundcover", "ground-cover" }, { "cacti & succulents", "cactus" },
            { "ornamental grass", "lawn" }, { "lawn", "lawn" }, { "seasonal", "bulb" },
        };

        /// <summary>
        /// "round" and "rounded" share one picture; every other word maps to itself.
        /// </summary>
        private static readonly Dictionary<string, string> Shape = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "round", "rounded" }, { "rounded", "rounded" }, { "oval", "oval" },
            { "upright", "upright" }, { "spreading", "spreading" }, { "vase", "vase" },
            { "pyramidal", "pyramidal" }, { "columnar", "columnar" }, { "weeping", "weeping" },
            { "palm", "palm" },
        };

        /// <summary>
        /// Returns the picture name for a word, or null when the group is unknown or the word has
        /// no picture. Group names are compared by case, unlike the words.
        /// </summary>
        public static string NameFor(string group, string word)
        {
            // A null or blank word gives null, whatever the group.
            string w = (word ?? "").Trim();
            if (w.Length == 0) return null;
            string n;

            switch (group)
            {
                case "water":  return Water.TryGetValue(w, out n) ? n : null;
                case "light": case "sun": return Sun.TryGetValue(w, out n) ? n : null;
                case "salt":   return Salt.TryGetValue(w, out n) ? n : null;
                // Soil and pollution have no table; the normalised word must be exactly one of the
                // listed names. For example "Sandy loam" becomes "sandy-loam" and is rejected.
                case "soil":   n = Key(w); return n == "clay" || n == "loam" || n == "sand" ? n : null;
                case "pollution": n = Key(w); return n == "high" || n == "low" || n == "moderate" ? n : null;
                case "type": case "form": return Form.TryGetValue(w, out n) ? n : null;
                case "shape":  return Shape.TryGetValue(w, out n) ? n : null;
                // The leaf columns: a known spelling maps to its picture, any other word is its
                // picture's own name.
                case "lshape":  return LeafShape.TryGetValue(w, out n) ? n : Key(w);
                case "lmargin": return LeafMargin.TryGetValue(w, out n) ? n : Key(w);
                case "ltype":   return LeafType.TryGetValue(w, out n) ? n : Key(w);
                case "lven":    return LeafVenation.TryGetValue(w, out n) ? n : Key(w);
                case "larr":    return Key(w);  // Opposite, Whorled — the picture's own names
            }
            return null;
        }

        // Lower case, every run of other characters turned to a dash, the ends' dashes trimmed.
        private static string Key(string word)
        {
            // For example " Odd Pinnately, Compound " becomes "odd-pinnately-compound". A word of
            // only symbols comes out empty here.
            string k = System.Text.RegularExpressions.Regex.Replace((word ?? "").Trim().ToLowerInvariant(), @"[^a-z0-9]+", "-");
            return k.Trim('-');
        }

        // Every picture the words stand for, in their own order, without repeats.
        public static List<Image> For(string group, string words, double height)
        {
            var r = new List<Image>();
            // The pictures are filed under "light" and "type", not "sun" and "form".
            string file = group == "sun" ? "light" : group == "form" ? "type" : group;
            // Duplicate checks use the mapped name, so "full sun" and "full" in one field show a
            // single picture.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string w in LandscapeSuite.Core.PlantFields.Split(words))
            {
                string n = NameFor(group, w);
                // The name is marked seen before the picture is loaded, so a name whose picture is
                // missing is not tried again in this call.
                if (n == null || !seen.Add(n)) continue;
                Image i = Image(file, n, height);
                if (i == null) continue;
                i.ToolTip = w;       // the word it stands for is still there to be read
                r.Add(i);
            }
            return r;
        }
    }
}
