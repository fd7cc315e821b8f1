using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace LandscapeSuite.Core
{
    /// <summary>How a palette colour prints over a variant's region, independent of what it is.</summary>
    public static class PrintsAs
    {
        public const string Plain = "plain";
        /// <summary>Marks the design signature stamped into a preview's Style; the signature follows it.</summary>
        public const string StyleTag = "|pa:";
        public const int PieceCap = 20000;

        /// <summary>
        /// Each entry pairs the stored key with the words shown for it; the key is what storage,
        /// stamps and the switches below match on, so renaming one orphans every saved choice that
        /// used it.
        /// </summary>
        public static readonly string[][] Looks = new[]
        {
            new[] { "plain",  "Plain"          },
            new[] { "g15",    "Grey 15 %"      },
            new[] { "g30",    "Grey 30 %"      },
            new[] { "g45",    "Grey 45 %"      },
            new[] { "g60",    "Grey 60 %"      },
            new[] { "diag",   "Diagonal Lines" },
            new[] { "cross",  "Crosshatch"     },
            new[] { "dots",   "Dots"           },
            new[] { "lines",  "Lines"          }
        };
        /// <summary>Default assignment order for colours the storage names nothing for.</summary>
        private static readonly string[] DefaultOrder = { "plain", "g30", "g60", "diag", "dots", "cross", "lines", "g15", "g45" };

        /// <summary>
        /// Anything unknown, blank or null falls back to Plain, so a stored choice naming a look
        /// that no longer exists prints plain rather than failing.
        /// </summary>
        public static string Norm(string key)
        {
            string k = (key ?? "").Trim().ToLowerInvariant();
            return Looks.Any(l => l[0] == k) ? k : Plain;
        }
        public static string Words(string key)
        {
            string k = Norm(key);
            // First cannot miss here, because Norm only ever returns a key found in Looks.
            return Looks.First(l => l[0] == k)[1];
        }

        /// <summary>
        /// 0 for anything that is not a grey.
        /// </summary>
        public static double GreyOf(string key)
        {
            string k = Norm(key);
            int pct;
            // Only a three-character key of "g" plus digits counts as a grey: "g30" gives 0.30,
            // while "plain" or a pattern gives 0.
            if (k.Length == 3 && k[0] == 'g' && int.TryParse(k.Substring(1), NumberStyles.Integer, CultureInfo.InvariantCulture, out pct))
                return pct / 100.0;
            return 0;
        }

        /// <summary>The fill for a grey, 255 white ... 0 black.</summary>
        public static byte GreyLevel(string key)
        {
            // Grey 30 % gives 255 × 0.7 = 178.5, which rounds away from zero to 179; a non-grey
            // gives 255, white.
            return (byte)Math.Round(255 * (1 - GreyOf(key)), MidpointRounding.AwayFromZero);
        }

        public static bool IsGrey(string key) { return GreyOf(key) > 0; }
        public static bool IsPattern(string key)
        {
            string k = Norm(key);
            return k == "diag" || k == "cross" || k == "dots" || k == "lines";
        }

        public static string PatternName(string key)
        {
            switch (Norm(key))
            {
                case "diag":  return "LS-PRINT-DIAG";
                case "cross": return "LS-PRINT-CROSS";
                case "dots":  return "LS-PRINT-DOTS";
                case "lines": return "LS-PRINT-LINES";
            }
            return null;
        }

        /// <summary>The hatch pattern definition for a pattern look, null for any other.</summary>
        public static string PatternText(string key)
        {
            string name = PatternName(key);
            if (name == null) return null;
            var sb = new System.Text.StringBuilder();
            // The header line names the pattern and describes it; each line after it is one family
            // of hatch lines.
            sb.Append("*").Append(name)
              .Append(", Prints As: ").Append(Words(key).ToLowerInvariant()).Append(" at paper size (Landscape Suite)\r\n");
            switch (Norm(key))
            {
                case "diag":
                    sb.Append("45, 0,0, 0,1.2\r\n");
                    break;
                case "cross":
                    // Crosshatch is two line families, at 45 and 135 degrees, on the same spacing.
                    sb.Append("45, 0,0, 0,1.5\r\n");
                    sb.Append("135, 0,0, 0,1.5\r\n");
                    break;
                case "dots":
                    // The dash of 0.6 and gap of -1.2 break each line into short marks, so the
                    // hatch reads as dots.
                    sb.Append("0, 0,0, 0.6,1.2, 0,-1.2\r\n");
                    break;
                case "lines":
                    sb.Append("0, 0,0, 0,1.2\r\n");
                    break;
            }
            return sb.ToString();
        }

        public static Dictionary<string, string> Read(string text)
        {
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrWhiteSpace(text)) return map;
            // The stored text is a comma-separated list of "id:look" pairs; an id that holds a
            // comma would split in two.
            foreach (string pair in text.Split(','))
            {
                // The last colon is taken as the cut, so an id may itself contain colons; a pair
                // with nothing before its colon is skipped.
                int cut = pair.LastIndexOf(':');
                if (cut <= 0) continue;
                string id = pair.Substring(0, cut).Trim();
                // A repeated id keeps the last look given for it.
                if (id.Length > 0) map[id] = Norm(pair.Substring(cut + 1));
            }
            return map;
        }

        public static string Write(IEnumerable<KeyValuePair<string, string>> byColour)
        {
            // Pairs with an empty id are dropped, because Read would skip them anyway.
            return string.Join(",", (byColour ?? Enumerable.Empty<KeyValuePair<string, string>>())
                .Where(kv => !string.IsNullOrEmpty(kv.Key))
                .Select(kv => kv.Key + ":" + Norm(kv.Value)).ToArray());
        }

        /// <summary>0 black ... 1 white.</summary>
        public static double Lightness(string hex)
        {
            string h = ItemColours.NormHex(hex);
            if (h == null) return 0.5;
            // NormHex is taken to give a "#RRGGBB" form here, since the channels are read at
            // offsets 1, 3 and 5.
            int r = Convert.ToInt32(h.Substring(1, 2), 16);
            int g = Convert.ToInt32(h.Substring(3, 2), 16);
            int b = Convert.ToInt32(h.Substring(5, 2), 16);
            // This weights the channels for perceived brightness: pure white gives 1.0 and an
            // unreadable colour gives 0.5, placing it mid-order.
            return (0.299 * r + 0.587 * g + 0.114 * b) / 255.0;
        }

        /// <summary>
        /// Each colour paired with how it prints, in the colours' own order, stale names dropped. Colours
        /// the storage names nothing for take the next unused look in default order, lightest colour
        /// first; once the looks run out they print Plain.
        /// </summary>
        public static List<KeyValuePair<ItemColour, string>> Resolve(IList<ItemColour> colours, string stored)
        {
            var result = new List<KeyValuePair<ItemColour, string>>();
            var cols = (colours ?? new List<ItemColour>()).Where(c => c != null).ToList();
            // A single colour needs no print distinction, so fewer than two colours resolve to
            // nothing.
            if (cols.Count < 2) return result;
            var map = Read(stored);
            // Looks already named in storage are taken out of the pool, so a default never
            // duplicates a stored choice; two stored colours can still share a look.
            var taken = new HashSet<string>(cols.Where(c => map.ContainsKey(c.Id ?? "")).Select(c => map[c.Id]));
            var pool = new Queue<string>(DefaultOrder.Where(k => !taken.Contains(k)));

            // Lightest first, so the whitest unassigned colour takes the first free look; ties keep
            // their own order.
            var ordered = cols.OrderByDescending(c => Lightness(c.Hex)).ThenBy(c => cols.IndexOf(c)).ToList();
            var fill = new Dictionary<ItemColour, string>();
            foreach (var c in ordered)
                if (!map.ContainsKey(c.Id ?? ""))
                    fill[c] = pool.Count > 0 ? pool.Dequeue() : Plain;
            foreach (var c in cols)
                result.Add(new KeyValuePair<ItemColour, string>(c, map.ContainsKey(c.Id ?? "") ? map[c.Id] : fill[c]));
            return result;
        }

        /// <summary>The storage as Resolve fills it in, for stamping and comparing.</summary>
        public static string Signature(IList<ItemColour> colours, string stored)
        {
            // Resolving before writing means a blank storage and an explicit storage of the same
            // defaults give the same signature.
            return Write(Resolve(colours, stored).Select(kv => new KeyValuePair<string, string>(kv.Key.Id, kv.Value)));
        }

        /// <summary>The assignment read aloud for the buyer: "Paving Slate Plain · Paving Buff Diagonal Lines".</summary>
        public static string Line(IList<ItemColour> colours, string stored)
        {
            return string.Join(" · ", Resolve(colours, stored)
                .Select(kv => (kv.Key.Name ?? "?") + " " + Words(kv.Value)).ToArray());
        }

        /// <summary>The storage with one colour's look replaced, every other colour carried through as resolved.</summary>
        public static string With(IList<ItemColour> colours, string stored, string colourId, string key)
        {
            return Write(Resolve(colours, stored).Select(kv =>
                new KeyValuePair<string, string>(kv.Key.Id, kv.Key.Id == colourId ? Norm(key) : kv.Value)));
        }

        /// <summary>A preview's design signature from its own Style, null for a drawing that was not built from one.</summary>
        public static string ObservedIn(string styleValue)
        {
            if (string.IsNullOrEmpty(styleValue)) return null;
            int p = styleValue.IndexOf(StyleTag, StringComparison.Ordinal);
            if (p < 0) return null;
            string tail = styleValue.Substring(p + StyleTag.Length);
            // The signature runs up to the next '|', so any later stamp in the Style survives.
            int nested = tail.IndexOf('|');
            return nested < 0 ? tail : tail.Substring(0, nested);
        }

        /// <summary>The Style with the stamp taken out.</summary>
        public static string Without(string styleValue)
        {
            if (string.IsNullOrEmpty(styleValue)) return styleValue;
            int p = styleValue.IndexOf(StyleTag, StringComparison.Ordinal);
            if (p < 0) return styleValue;
            string tail = styleValue.Substring(p + StyleTag.Length);
            int nested = tail.IndexOf('|');
            // The text before the tag and any later segment from its '|' onward are joined back
            // together.
            return styleValue.Substring(0, p) + (nested < 0 ? "" : tail.Substring(nested));
        }

        /// <summary>A drawing with no stamp is never stale; two blank designs agree.</summary>
        public static bool Stale(string observed, string want)
        {
            // With no stamp the drawing was not built from a design, so it has nothing to be stale
            // against.
            if (observed == null) return false;
            return !string.Equals(observed ?? "", want ?? "", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The tiles clipped to the area, nothing where they do not meet.</summary>
        public static List<List<Lay.LayPt>> Region(IList<IList<Lay.LayPt>> areaLoops, IEnumerable<IList<Lay.LayPt>> tiles)
        {
            var result = new List<List<Lay.LayPt>>();
            var tilePaths = new Clipper2Lib.PathsD();
            foreach (var tile in tiles ?? Enumerable.Empty<IList<Lay.LayPt>>())
                if (tile != null && tile.Count >= 3) tilePaths.Add(PathOf(tile));
            var framePaths = new Clipper2Lib.PathsD();
            foreach (var loop in areaLoops ?? new List<IList<Lay.LayPt>>())
                if (loop != null && loop.Count >= 3) framePaths.Add(PathOf(loop));
            if (tilePaths.Count == 0 || framePaths.Count == 0) return result;

            // EvenOdd makes overlapping tiles cancel where they cross, and makes area loops nested
            // inside one another act as holes; the 3 is the decimal precision Clipper rounds to.
            var piece = Clipper2Lib.Clipper.Intersect(tilePaths, framePaths, Clipper2Lib.FillRule.EvenOdd, 3);
            foreach (var p in piece)
            {
                if (p == null || p.Count < 3) continue;
                var loop = new List<Lay.LayPt>(p.Count);
                foreach (var pt in p) loop.Add(new Lay.LayPt(pt.x, pt.y));
                // Slivers under 0.001 square units left over from clipping are dropped.
                if (Math.Abs(Lay.LayMath.Area(loop)) < 1e-3) continue;
                result.Add(loop);
            }
            return result;
        }

        private static Clipper2Lib.PathD PathOf(IList<Lay.LayPt> q)
        {
            var p = new Clipper2Lib.PathD(q.Count);
            foreach (var pt in q) p.Add(new Clipper2Lib.PointD(pt.X, pt.Y));
            return p;
        }
    }

    /// <summary>Live reads only, for the checks and a refresh; nothing here writes anywhere.</summary>
    public static class PrintsAsRead
    {
        public static List<ItemColour> Colours(string blockId, string variantKey)
        {
            try
            {
                // Any failure reading the database is noted and gives no colours, which Want then
                // treats as no design.
                return VariantColours.Of(ItemColours.Of(Data.Db.ItemProps(blockId)), VariantColours.SlotOf(variantKey ?? ""));
            }
            catch (Exception ex) { Fault.Note("PrintsAs — the variant's colours were not read", ex); return new List<ItemColour>(); }
        }

        public static string Want(string blockId, string variantKey)
        {
            if (string.IsNullOrEmpty(blockId)) return "";
            var cols = Colours(blockId, variantKey);
            // An empty signature matches a drawing stamped with a blank design under Stale.
            return cols.Count >= 2 ? PrintsAs.Signature(cols, Data.Db.GetVariantPrintsAs(blockId, variantKey ?? "")) : "";
        }
    }
}
