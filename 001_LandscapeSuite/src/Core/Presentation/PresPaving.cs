/*
 * Works out how hatched paving is shown: its colours, its layer names and the properties of each
 * layer. FillLayer/JointLayer name the layers and FillDesc/JointDesc write a matching "lshs:"
 * description holding the hex, the finish name and a shade index. Table later reads those
 * descriptions back with ReadDesc. It rebuilds each tone through FinishOf, BaseTone, the tile
 * shade and HandTone, then adds the three light layers according to the record, the hour and the
 * scale. The remaining members build user messages, turn item colours into paving colours and hash
 * a change signature.
 */
using LandscapeSuite.Core.Lay;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace LandscapeSuite.Core.Presentation
{
    public static class PresPaving
    {
        public const string AppName = "LS_PRES_HS";

        public const string Prefix = "LS-PRES-HS-";
        public const string Light = "LS-PRES-HS-LIGHT";
        public const string EdgeLit = "LS-PRES-HS-EDGE-LIT";
        public const string EdgeDark = "LS-PRES-HS-EDGE-DARK";
        public const string Grey = "#8A8A86";
        public const string Version = "hs4";

        public const string CarParkBlockPrefix = "SS-PK-";

        /// <summary>
        /// ReadDesc requires this prefix; FillDesc and JointDesc write the same text as a literal,
        /// so both places must change together.
        /// </summary>
        private const string Desc = "lshs:";

        /// <summary>
        /// EdgeShiftMm scales this by √2, so on a 45° light angle each axis moves exactly this many
        /// millimetres.
        /// </summary>
        public const double EdgeMm = 12;

        // The finish, read back from its name. An unrecognised name is kept rather than
        // being dropped.
        public static PaveFinish FinishOf(string name)
        {
            // A null name becomes "". The prefix test below needs a non-empty name, so a blank
            // name matches nothing and comes back unknown with an empty code.
            string n = (name ?? "").Trim();
            foreach (object[] row in Table16)
            {
                string full = (string)row[0];
                // The prefix branch lets the part before " /" stand for the whole name, e.g.
                // "natural split" returns "Natural split / Riven"; "Riven" alone does not match.
                // The first matching row wins.
                if (string.Equals(full, n, StringComparison.OrdinalIgnoreCase)
                    || (n.Length > 0 && full.StartsWith(n + " /", StringComparison.OrdinalIgnoreCase)))
                    return new PaveFinish
                    {
                        Name = full, Code = (string)row[1],
                        Lift = (double)row[2], Desat = (double)row[3],
                        Spread = (double)row[4], Sheen = (double)row[5],
                        Soft = (bool)row[6], Known = true
                    };
            }
            return new PaveFinish { Name = n, Code = n.Length == 0 ? "" : ItemColours.Initials(n), Known = false };
        }

        public static string BaseTone(string hex, PaveFinish f)
        {
            // An unparseable or null hex falls back to the Grey constant.
            string h = ItemColours.NormHex(hex) ?? Grey;
            if (f == null) return h.ToLowerInvariant();
            int[] ch = PresPalette.Rgb(h);
            double r = ch[0], g = ch[1], b = ch[2];
            // A positive lift moves each channel that fraction of the way toward (236,234,229);
            // e.g. Flamed 0.12 takes r=100 to 100+136×0.12=116.32. A negative lift scales the
            // channels down instead, so Polished −0.08 multiplies them by 0.92.
            if (f.Lift > 0)
            {
                r += (236 - r) * f.Lift; g += (234 - g) * f.Lift; b += (229 - b) * f.Lift;
            }
            else if (f.Lift < 0)
            {
                r *= 1 + f.Lift; g *= 1 + f.Lift; b *= 1 + f.Lift;
            }
            string outv = PresPalette.Hex(r, g, b);
            // Negative desaturation in the table means extra saturation, passed to Saturate as a
            // positive amount.
            if (f.Desat > 0) outv = PresPalette.Desat(outv, f.Desat);
            else if (f.Desat < 0) outv = Saturate(outv, -f.Desat);
            return outv;
        }

        private static string Saturate(string hex, double t)
        {
            int[] ch = PresPalette.Rgb(hex);
            // Pushes each channel away from the weighted luminance by t. For (200,100,50),
            // lum=124.5 and t=0.12 give (209.06, 97.06, 41.06).
            double lum = 0.3 * ch[0] + 0.59 * ch[1] + 0.11 * ch[2];
            return PresPalette.Hex(ch[0] + (ch[0] - lum) * t, ch[1] + (ch[1] - lum) * t, ch[2] + (ch[2] - lum) * t);
        }

        // A joint reads the colour's own value darkened.
        public static string JointHex(string baseHex, PaveFinish f)
        {
            // In the finish table only Tumbled has soft joints, so its joints get 0.78 and every
            // other finish, or none, gets 0.5.
            double k = f != null && f.Soft ? 0.78 : 0.5;
            return PresPalette.Shade(baseHex, k);
        }

        // The hand in a record's tone: desaturated and mixed into its own paper.
        public static string HandTone(PresRecord r, string hex)
        {
            // Both record ratios are clamped to 0..1 before use; a null record leaves the colour
            // unchanged.
            if (r == null) return hex;
            return PresPalette.Mix(
                PresPalette.Desat(hex, Math.Max(0, Math.Min(1, r.Desaturate))),
                r.Paper,
                Math.Max(0, Math.Min(1, r.MixToPaper)));
        }

        /// <summary>
        /// Compared exactly and case-sensitively, so only the string "none" turns fills off.
        /// </summary>
        public static bool JointsOnly(PresRecord r) { return r != null && r.Fill == "none"; }

        public static string ItemWord(string name)
        {
            // A blank name becomes "ITEM", and the result is cut to 24 characters after Safe runs.
            string w = PresLayers.Safe(string.IsNullOrWhiteSpace(name) ? "ITEM" : name);
            return w.Length <= 24 ? w : w.Substring(0, 24);
        }

        public static string FillLayer(string itemWord, PaveColour c, PaveFinish f, int k)
        {
            // The shade index is clamped to 0..4 and written as 1..5. The finish segment is left
            // out when there is no finish or its code is empty.
            return Prefix + itemWord + "-" + PresLayers.Safe(c.Code)
                + (f != null && f.Code.Length > 0 ? "-" + PresLayers.Safe(f.Code) : "")
                + "-" + (Math.Max(0, Math.Min(4, k)) + 1).ToString(Inv);
        }

        public static string JointLayer(string itemWord, PaveColour c, PaveFinish f)
        {
            // Joints carry no shade, so all shades of one item, colour and finish share a single
            // joint layer.
            return Prefix + "JOINT-" + itemWord + "-" + PresLayers.Safe(c.Code)
                + (f != null && f.Code.Length > 0 ? "-" + PresLayers.Safe(f.Code) : "");
        }

        public static string FillDesc(PaveColour c, PaveFinish f, int k)
        {
            // k is written unclamped; ReadDesc clamps it when reading.
            return "lshs:fill|" + (ItemColours.NormHex(c.Hex) ?? Grey) + "|" + (f != null ? f.Name : "") + "|" + k.ToString(Inv);
        }

        public static string JointDesc(PaveColour c, PaveFinish f)
        {
            return "lshs:joint|" + (ItemColours.NormHex(c.Hex) ?? Grey) + "|" + (f != null ? f.Name : "");
        }

        public static bool ReadDesc(string desc, out string kind, out string hex, out string finish, out int k)
        {
            // A missing or unparseable fourth field leaves k at 2, as it does for every joint
            // description.
            kind = ""; hex = ""; finish = ""; k = 2;
            if (string.IsNullOrEmpty(desc) || !desc.StartsWith(Desc, StringComparison.Ordinal)) return false;
            string[] p = desc.Substring(Desc.Length).Split('|');
            if (p.Length < 3) return false;
            kind = p[0]; hex = ItemColours.NormHex(p[1]) ?? Grey; finish = p[2];
            int kv;
            if (p.Length > 3 && int.TryParse(p[3], NumberStyles.Integer, Inv, out kv)) k = Math.Max(0, Math.Min(4, kv));
            // The out values are already filled here, even when the kind is neither fill nor joint
            // and the result is false.
            return kind == "fill" || kind == "joint";
        }

        public static bool IsOurs(string layer)
        {
            // Also true for the Light, EdgeLit and EdgeDark layers, since their names start with
            // the same prefix.
            return layer != null && layer.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase);
        }

        public static readonly int[] LightFrom = { 255, 250, 235 };
        public static readonly int[] LightTo = { 0, 0, 20 };

        public static Dictionary<string, LayerProps> Table(
            PresRecord r, IEnumerable<KeyValuePair<string, string>> layers, double scaleDen, int hour)
        {
            // Lookups ignore case, and layers whose description does not parse are skipped rather
            // than added.
            var t = new Dictionary<string, LayerProps>(StringComparer.OrdinalIgnoreCase);
            if (r == null || layers == null) return t;

            bool jointsOnly = JointsOnly(r);
            foreach (var kv in layers)
            {
                string kind, hex, fin; int k;
                if (!ReadDesc(kv.Value, out kind, out hex, out fin, out k)) continue;
                var f = FinishOf(fin);
                string tone = BaseTone(hex, f);
                // In joints-only mode the fill layers stay in the table but are turned off. The
                // joints then switch to the record's line colour with different Set values.
                if (kind == "fill")
                    t[kv.Key] = new LayerProps { On = !jointsOnly }.Set(
                        HandTone(r, PresPavingTiles.Shade(tone, k, f, scaleDen)), -1, 0);
                else
                    t[kv.Key] = new LayerProps { On = true }.Set(
                        jointsOnly ? r.Line : HandTone(r, JointHex(tone, f)),
                        jointsOnly ? 0.09 : 0.05,
                        jointsOnly ? 0 : 15);
            }

            // Only hours from 20 on count as dark, so any earlier hour, including early morning,
            // gets daylight.
            bool dark = hour >= 20;
            bool day = !jointsOnly && !dark;
            // These entries are written after the loop, so they replace any input layer of the
            // same name.
            t[Light] = new LayerProps { On = day }.Set("#ffffff", -1, -1);
            t[EdgeLit] = new LayerProps { On = day && LitEdges(scaleDen) }.Set("#ffffff", 0.05, 72);
            t[EdgeDark] = new LayerProps { On = day && LitEdges(scaleDen) }.Set("#000000", 0.05, 80);
            return t;
        }

        // Only at the big scales.
        public static bool LitEdges(double scaleDen) { return scaleDen > 0 && scaleDen <= 100.000000001; }

        public static double LightAngle(int hour) { return PresLayers.ShadowDir(PresLayers.QuarterOf(hour)); }
        public static LayPt EdgeShiftMm(int hour)
        {
            double a = LightAngle(hour), d = EdgeMm * Math.Sqrt(2);
            // Rounding to 9 places removes floating-point noise such as 1e-15 where a cosine
            // should be zero.
            return new LayPt(Math.Round(d * Math.Cos(a), 9), Math.Round(d * Math.Sin(a), 9));
        }

        // A polished finish takes a touch more colour.
        public static int LightTransparency(PaveFinish f)
        {
            // Polished (sheen 0.22) gives round(100×0.64)=64, Honed gives 78, and no finish gives
            // 86.
            return (int)Math.Round(100 * (1 - (0.14 + (f != null ? f.Sheen : 0))));
        }

        public static string PlotOffWords(string layout)
        {
            return "Plot Transparency is off in " + layout + ". The light and the shadows will not print.";
        }

        public static string MonochromeWords(string layout, string ctb)
        {
            return layout + " plots with " + ctb + ": the paving's colours print black.";
        }

        public static List<PaveColour> ColoursOf(List<ItemColour> variantColours, out bool grey)
        {
            var list = new List<PaveColour>();
            if (variantColours != null)
                foreach (ItemColour c in variantColours)
                {
                    // Null entries and colours whose hex does not parse are dropped; a missing
                    // code falls back to the name's initials.
                    if (c == null) continue;
                    string hex = ItemColours.NormHex(c.Hex);
                    if (hex == null) continue;
                    list.Add(new PaveColour
                    {
                        Hex = hex,
                        Code = string.IsNullOrEmpty(c.Code) ? ItemColours.Initials(c.Name) : c.Code,
                        Name = c.Name ?? "", Id = c.Id ?? ""
                    });
                }
            grey = list.Count == 0;
            // The list always has at least one entry: when nothing usable remains, a default
            // colour is added and grey is reported.
            if (grey) list.Add(new PaveColour());
            return list;
        }

        public static string Signature(IEnumerable<string> parts)
        {
            var sb = new StringBuilder(Version);
            // The 0x1F separator before every part keeps ["ab"] and ["a","b"] from hashing alike;
            // null parts count as empty.
            if (parts != null) foreach (string p in parts) sb.Append('\x1f').Append(p ?? "");
            // 64-bit FNV-1a over the string's UTF-16 code units, returned as 16 lowercase hex
            // digits. Changing Version changes every signature.
            ulong h = 14695981039346656037UL;
            string s = sb.ToString();
            for (int i = 0; i < s.Length; i++) { h ^= s[i]; h *= 1099511628211UL; }
            return "hs4:" + h.ToString("x16", Inv);
        }

        public static string MixWords(int n)
        {
            return "A mix shows as its first colour · " + n + " area" + (n == 1 ? "" : "s")
                + ". Lay " + (n == 1 ? "it" : "them") + " at true size to see the mix.";
        }

        public static string GreyWords(IList<string> items)
        {
            if (items == null || items.Count == 0) return "";
            var head = new List<string>();
            // Only the first three names are listed; an ellipsis marks that more exist, e.g. five
            // items give "5 items have … show grey: a, b, c…".
            for (int i = 0; i < items.Count && i < 3; i++) head.Add(items[i]);
            return items.Count + " item" + (items.Count == 1 ? " has" : "s have") + " a typed colour only and show"
                + (items.Count == 1 ? "s" : "") + " grey: " + string.Join(", ", head.ToArray())
                + (items.Count > 3 ? "…" : "") + ". Add the real colours on the card.";
        }

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        // Name, code, lift, desaturation, spread, sheen, soft joints.
        private static readonly object[][] Table16 = new object[][]
        {
            new object[] { "Polished", "PO", -0.08, -0.12, 0.028, 0.22, false },
            new object[] { "Honed", "HO", 0d, 0d, 0.022, 0.08, false },
            new object[] { "Flamed", "FL", 0.12, 0.3, 0.022, 0d, false },
            new object[] { "Bush-hammered", "BH", 0.15, 0.35, 0.022, 0d, false },
            new object[] { "Sandblasted", "SB", 0.1, 0.25, 0.022, 0d, false },
            new object[] { "Sawn", "SW", 0.02, 0d, 0.022, 0d, false },
            new object[] { "Tumbled", "TU", 0.05, 0.15, 0.03, 0d, true },
            new object[] { "Natural split / Riven", "RV", 0d, 0d, 0.032, 0d, false },
            new object[] { "Brushed / Antiqued", "BR", -0.03, 0d, 0.022, 0d, false },
            new object[] { "Shot-blasted", "SH", 0.08, 0.22, 0.022, 0d, false },
            new object[] { "Exposed aggregate", "EA", 0d, 0.2, 0.018, 0d, false },
            new object[] { "Leathered", "LE", -0.08, 0d, 0.022, 0.08, false },
            new object[] { "Split-face / Rock-faced", "SF", 0.04, 0d, 0.03, 0d, false },
            new object[] { "Acid-etched", "AE", 0.06, 0.15, 0.022, 0d, false },
            new object[] { "Water-jet", "WJ", 0.1, 0.22, 0.022, 0d, false },
            new object[] { "Grooved / Anti-slip", "GR", 0.02, 0d, 0.022, 0d, false }
        };
    }

    public sealed class PaveTile
    {
        public IList<LayPt> Loop;
        public int Colour;
        public int Shade;
    }
}
