using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// A colour-dependent plot style table (.ctb) as the print lens reads it: for each ACI its
    /// pen — the colour it prints with (or the object's own), its colour policy and its screen.
    /// The file is a short text header and a zlib stream of the table's text; a table already
    /// saved as plain text reads the same.
    /// </summary>
    public sealed class PlotStyleFile
    {
        /// <summary>The colour word that means "the object's own colour".</summary>
        private const uint ObjectColour = 0xC3FFFFFF;

        /// <summary>One pen: what an ACI prints as.</summary>
        public sealed class Pen
        {
            public string Name = "";
            /// <summary>The pen prints the object's own colour.</summary>
            public bool AsDrawn;
            public int R, G, Bl;
            /// <summary>The colour policy: 1 dither, 2 greyscale.</summary>
            public int Policy;
            /// <summary>The screen, 0..100 percent of the colour.</summary>
            public int Screen = 100;
        }

        public string Path = "";
        /// <summary>The pens by ACI, 1..255.</summary>
        public Dictionary<int, Pen> Pens = new Dictionary<int, Pen>();

        /// <summary>Reads a table file; throws when the file is not a plot style table.</summary>
        public static PlotStyleFile ReadFile(string path)
        {
            byte[] bytes = File.ReadAllBytes(path);
            string text = TextOf(bytes);
            var f = new PlotStyleFile { Path = path ?? "" };
            int at = text.IndexOf("plot_style{", StringComparison.Ordinal);
            if (at < 0) throw new InvalidDataException((path ?? "the file") + " holds no plot styles");
            Pen pen = null;
            int index = -1, depth = 0;
            foreach (string raw in text.Substring(at + "plot_style{".Length).Split('\n'))
            {
                string line = raw.Trim();
                if (line.Length == 0) continue;
                if (line.EndsWith("{", StringComparison.Ordinal))
                {
                    depth++;
                    // A style opens as "<index>{": style 0 is ACI 1.
                    if (depth == 1 && int.TryParse(line.TrimEnd('{').Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out index))
                        pen = new Pen();
                    continue;
                }
                if (line == "}")
                {
                    if (depth == 0) break;          // the end of plot_style
                    if (depth == 1 && pen != null && index >= 0 && index < 255) f.Pens[index + 1] = pen;
                    if (depth == 1) pen = null;
                    depth--;
                    continue;
                }
                if (pen == null || depth != 1) continue;
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                string key = line.Substring(0, eq).Trim(), val = line.Substring(eq + 1).Trim().TrimStart('"');
                switch (key)
                {
                    case "name": pen.Name = val; break;
                    case "color":
                        long c;
                        if (long.TryParse(val, NumberStyles.Integer, CultureInfo.InvariantCulture, out c))
                        {
                            uint u = unchecked((uint)c);
                            pen.AsDrawn = u == ObjectColour;
                            pen.R = (int)((u >> 16) & 255); pen.G = (int)((u >> 8) & 255); pen.Bl = (int)(u & 255);
                        }
                        break;
                    case "color_policy": pen.Policy = Int(val, 0); break;
                    case "screen": pen.Screen = Math.Max(0, Math.Min(100, Int(val, 100))); break;
                }
            }
            return f;
        }

        private static int Int(string s, int dflt)
        {
            int v;
            return int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : dflt;
        }

        /// <summary>The table's text: the bytes themselves when they are text, else the zlib
        /// stream after the header inflated.</summary>
        private static string TextOf(byte[] bytes)
        {
            string plain = Encoding.ASCII.GetString(bytes);
            if (plain.IndexOf("plot_style{", StringComparison.Ordinal) >= 0) return plain;
            // The zlib stream starts with 0x78 after the header line; its two header bytes are
            // skipped, as DeflateStream reads the raw deflate data.
            for (int i = 0; i + 2 < bytes.Length; i++)
            {
                if (bytes[i] != 0x78 || (bytes[i] * 256 + bytes[i + 1]) % 31 != 0) continue;
                try
                {
                    using (var src = new MemoryStream(bytes, i + 2, bytes.Length - i - 2))
                    using (var z = new DeflateStream(src, CompressionMode.Decompress))
                    using (var rd = new StreamReader(z, Encoding.ASCII))
                    {
                        string t = rd.ReadToEnd();
                        if (t.IndexOf("plot_style{", StringComparison.Ordinal) >= 0) return t;
                    }
                }
                catch (InvalidDataException) { }
            }
            return plain;
        }
    }
}
