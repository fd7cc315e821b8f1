using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// A plant's own colour: a colour the vocabulary does not hold, named by the user and
    /// picked on the wheel. It is stored in the field's comma-joined text as one word,
    /// the name followed by its colour code ("Dusty Rose #C08081"), so it survives every
    /// split and join the card's words go through. The vocabulary's colour words keep a
    /// swatch of their own.
    /// </summary>
    public static class PlantOwnColour
    {
        public const int NameMax = 32;

        static readonly Regex Own = new Regex(@"^(?<name>.*\S)\s+(?<hex>#[0-9A-Fa-f]{6})$", RegexOptions.CultureInvariant);

        // The swatches of the vocabulary's words (PlantFields' leaf, flower and fruit lists).
        static readonly Dictionary<string, string> Known = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "Black", "#1A1A1A" }, { "Blue", "#3F6FD8" }, { "Blue-green", "#3E8E85" }, { "Bronze", "#8C6A3C" },
            { "Brown", "#7A5230" }, { "Burgundy", "#7A1F35" }, { "Creamy", "#F3E9C6" }, { "Gray", "#8C8C8C" },
            { "Grey", "#8C8C8C" }, { "Green", "#4C8C3A" }, { "Orange", "#E8822A" }, { "Pink", "#E88FB4" },
            { "Purple", "#7B4FA8" }, { "Red", "#C8322D" }, { "Silver", "#C0C6CC" }, { "White", "#F7F7F2" },
            { "Yellow", "#F2D13A" },
        };

        /// <summary>Whether a stored word is an own colour (name and code).</summary>
        public static bool Is(string word)
        {
            return !string.IsNullOrWhiteSpace(word) && Own.IsMatch(word.Trim());
        }

        /// <summary>The readable name of a word: an own colour's name, any other word as it is.</summary>
        public static string NameOf(string word)
        {
            if (string.IsNullOrWhiteSpace(word)) return "";
            var m = Own.Match(word.Trim());
            return m.Success ? m.Groups["name"].Value : word.Trim();
        }

        /// <summary>The swatch of a colour word: an own colour's code, a vocabulary word's
        /// swatch (a paired word such as "White/Creamy" by its first part); null when none.</summary>
        public static string HexOf(string kind, string word)
        {
            if (string.IsNullOrWhiteSpace(word)) return null;
            var m = Own.Match(word.Trim());
            if (m.Success) return m.Groups["hex"].Value.ToUpperInvariant();
            string w = word.Trim();
            string hex;
            if (Known.TryGetValue(w, out hex)) return hex;
            // Leaves that are variegated show their green.
            if (string.Equals(kind, "leaf", StringComparison.OrdinalIgnoreCase)
                && string.Equals(w, "Variegated", StringComparison.OrdinalIgnoreCase)) return Known["Green"];
            int slash = w.IndexOf('/');
            if (slash > 0 && Known.TryGetValue(w.Substring(0, slash).Trim(), out hex)) return hex;
            return null;
        }

        /// <summary>The stored text's words as names, comma-joined.</summary>
        public static string Names(string stored)
        {
            return string.Join(", ", PlantFields.Split(stored ?? "").Select(NameOf).Where(n => n.Length > 0).ToArray());
        }

        /// <summary>The typed name made safe to store: no separators, single spaces, at most
        /// <see cref="NameMax"/> characters.</summary>
        public static string CleanName(string name)
        {
            string s = Regex.Replace(name ?? "", @"[,;/#]", " ");
            s = Regex.Replace(s, @"\s+", " ").Trim();
            return s.Length > NameMax ? s.Substring(0, NameMax).TrimEnd() : s;
        }

        /// <summary>Why the name cannot be added to a row holding these words; null when it can.</summary>
        public static string NameProblem(string name, IEnumerable<string> words)
        {
            if (string.IsNullOrWhiteSpace(name)) return "Give your colour a name first.";
            foreach (string w in words ?? new string[0])
                if (string.Equals(NameOf(w), name.Trim(), StringComparison.OrdinalIgnoreCase))
                    return "“" + name.Trim() + "” is already in this row · give it another name.";
            return null;
        }

        /// <summary>The stored word of an own colour.</summary>
        public static string Word(string name, string hex)
        {
            return CleanName(name) + " " + (hex ?? "").Trim().ToUpperInvariant();
        }

        /// <summary>The wheel's hue at an offset from its centre: 0 points up and runs clockwise.</summary>
        public static double HueAt(double dx, double dy)
        {
            double h = Math.Atan2(dx, -dy) * 180 / Math.PI;
            return h < 0 ? h + 360 : h;
        }

        /// <summary>The strength (0-100) at a distance from the wheel's centre; full at <paramref name="full"/>.</summary>
        public static double StrengthAt(double dist, double full)
        {
            if (full <= 0) return 0;
            return Math.Max(0, Math.Min(100, dist / full * 100));
        }

        /// <summary>Hue (degrees), strength and lightness (0-100) as red, green, blue.</summary>
        public static byte[] Rgb(double hue, double strength, double light)
        {
            double h = ((hue % 360) + 360) % 360 / 360.0;
            double s = Math.Max(0, Math.Min(100, strength)) / 100.0;
            double l = Math.Max(0, Math.Min(100, light)) / 100.0;
            if (s == 0) { byte g = (byte)Math.Round(l * 255); return new[] { g, g, g }; }
            double q = l < 0.5 ? l * (1 + s) : l + s - l * s;
            double p = 2 * l - q;
            return new[]
            {
                (byte)Math.Round(Channel(p, q, h + 1.0 / 3) * 255),
                (byte)Math.Round(Channel(p, q, h) * 255),
                (byte)Math.Round(Channel(p, q, h - 1.0 / 3) * 255),
            };
        }

        static double Channel(double p, double q, double t)
        {
            if (t < 0) t += 1;
            if (t > 1) t -= 1;
            if (t < 1.0 / 6) return p + (q - p) * 6 * t;
            if (t < 0.5) return q;
            if (t < 2.0 / 3) return p + (q - p) * (2.0 / 3 - t) * 6;
            return p;
        }

        /// <summary>Hue, strength and lightness as "#RRGGBB".</summary>
        public static string Hex(double hue, double strength, double light)
        {
            byte[] c = Rgb(hue, strength, light);
            return TabColours.Hex(c[0], c[1], c[2]);
        }
    }
}
