/*
 * Builds a PDF in memory from drawing calls and writes it out. Each page's operators go into their
 * own StringBuilder, and Text, Line and Box add to the current page. Bytes then numbers the
 * objects in a fixed order: 1 is the catalog, 2 the page tree, 3 and 4 the fonts, 5 the info, then
 * for page i the page at 6+2i and its content stream at 7+2i. It records each object's byte offset
 * for the xref table. Text is passed through Ansi and Escape so that every character becomes one
 * Latin-1 byte. Measure, Fit and Wrap lay out text using the Helvetica width table.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace LandscapeSuite.Core.SendOut
{
    public sealed class PlainPdf
    {
        // The default page: A4 landscape (842 x 595 pt). Any other size is given to the constructor.
        public const double A4W = 842, A4H = 595;

        private readonly double _w, _h;
        /// <summary>
        /// The page being drawn on. Cur starts a page when none exists yet, so drawing without
        /// calling NewPage first still lands on page 1.
        /// </summary>
        private StringBuilder _cur;
        private readonly List<StringBuilder> _pages = new List<StringBuilder>();

        public PlainPdf(double width, double height) { _w = width; _h = height; }
        public PlainPdf() : this(A4W, A4H) { }

        public double Width { get { return _w; } }
        public double Height { get { return _h; } }
        public int PageCount { get { return _pages.Count; } }

        /// <summary>
        /// Always appends a new page, so two calls in a row leave an empty page that Bytes still
        /// writes.
        /// </summary>
        public void NewPage() { _cur = new StringBuilder(); _pages.Add(_cur); }
        private StringBuilder Cur { get { if (_cur == null) NewPage(); return _cur; } }

        /// <summary>Text in the PDF's standard Helvetica — never embedded, so a reader may substitute a metric-compatible face.</summary>
        public void Text(double x, double y, double size, bool bold, int rgb, string s)
        {
            if (string.IsNullOrEmpty(s)) return;
            // F1 and F2 match the font resources that Bytes gives every page. x and y are in
            // points from the page's bottom-left corner, because the MediaBox starts at 0 0.
            Cur.Append("BT /")
               .Append(bold ? "F2 " : "F1 ")
               .Append(N(size)).Append(" Tf ")
               .Append(Rgb(rgb)).Append(" rg ")
               .Append(N(x)).Append(' ').Append(N(y)).Append(" Td (")
               .Append(Escape(s)).Append(") Tj ET\n");
        }

        public void Line(double x1, double y1, double x2, double y2, double width, int rgb)
        {
            // Sets the stroke width and the stroke colour (RG), then strokes one straight segment
            // with m, l and S.
            Cur.Append(N(width)).Append(" w ").Append(Rgb(rgb)).Append(" RG ")
               .Append(N(x1)).Append(' ').Append(N(y1)).Append(" m ").Append(N(x2)).Append(' ').Append(N(y2)).Append(" l S\n");
        }

        public void Box(double x, double y, double w, double h, int rgb)
        {
            // Uses the fill colour (rg), unlike Line, and fills the rectangle with re f.
            Cur.Append(Rgb(rgb)).Append(" rg ").Append(N(x)).Append(' ').Append(N(y)).Append(' ').Append(N(w)).Append(' ').Append(N(h)).Append(" re f\n");
        }

        /// <summary>Assemble the document; foot, when given, runs once per page (number + of total) and is printed bottom-left.</summary>
        public byte[] Bytes(string title, Func<int, int, string> foot)
        {
            // A document with nothing drawn still gets one blank page, so /Count and /Kids are
            // never empty.
            if (_pages.Count == 0) NewPage();
            int n = _pages.Count;

            var objs = new List<string>();
            var kids = new StringBuilder();
            // Kids point at the page objects. For example, with n = 2 this gives "6 0 R 8 0 R",
            // and the content streams are 7 and 9.
            for (int i = 0; i < n; i++) kids.Append(6 + i * 2).Append(" 0 R ");
            objs.Add("<< /Type /Catalog /Pages 2 0 R >>");
            objs.Add("<< /Type /Pages /Kids [" + kids.ToString().Trim() + "] /Count " + n + " >>");
            objs.Add("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>");
            objs.Add("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica-Bold /Encoding /WinAnsiEncoding >>");
            objs.Add("<< /Title (" + Escape(title ?? "") + ") /Producer (" + Brand.Product + ") /CreationDate (D:" + DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) + ") >>");

            for (int i = 0; i < n; i++)
            {
                var ops = new StringBuilder(_pages[i].ToString());
                // The footer callback gets the 1-based page number and the total, for example (2,
                // 3) on the middle page of three.
                string f = foot != null ? foot(i + 1, n) : null;
                if (!string.IsNullOrEmpty(f))
                    ops.Append("BT /F1 7.5 Tf ").Append(Rgb(0x8A8F98)).Append(" rg ")
                       .Append(N(36)).Append(' ').Append(N(18)).Append(" Td (").Append(Escape(f)).Append(") Tj ET\n");
                string content = ops.ToString();
                objs.Add("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 " + N(_w) + " " + N(_h) +
                         "] /Resources << /Font << /F1 3 0 R /F2 4 0 R >> >> /Contents " + (7 + i * 2) + " 0 R >>");
                // The length counts Latin-1 bytes, which is the encoding Put writes with. The
                // content holds only ASCII, so this equals the character count.
                objs.Add("<< /Length " + Latin1.GetByteCount(content) + " >>\nstream\n" + content + "endstream");
            }

            var ms = new MemoryStream();
            string header = "%PDF-1.4\n%\u00e2\u00e3\u00cf\u00d3\n";
            Put(ms, header);

            var offsets = new List<long>();
            for (int i = 0; i < objs.Count; i++)
            {
                // The offset is taken before the "k 0 obj" header is written, so each xref entry
                // points at the start of its object. List index i is object i+1, which matches the
                // numbering above.
                offsets.Add(ms.Position);
                Put(ms, (i + 1) + " 0 obj\n" + objs[i] + "\nendobj\n");
            }
            long xref = ms.Position;
            var sb = new StringBuilder();
            // Entry 0 is the head of the free list. Every entry is exactly 20 bytes: ten digits, a
            // space, five digits, a space, the letter, a space and a newline.
            sb.Append("xref\n0 ").Append(objs.Count + 1).Append('\n').Append("0000000000 65535 f \n");
            foreach (long o in offsets) sb.Append(o.ToString("D10", CultureInfo.InvariantCulture)).Append(" 00000 n \n");
            // /Size counts object 0 too. startxref gives the byte offset of the "xref" keyword.
            // The closing %%EOF is the marker that EndsWithEof looks for.
            sb.Append("trailer\n<< /Size ").Append(objs.Count + 1).Append(" /Root 1 0 R /Info 5 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            Put(ms, sb.ToString());
            return ms.ToArray();
        }

        public void Save(string path, string title, Func<int, int, string> foot)
        {
            byte[] bytes = Bytes(title, foot);
            string dir = Path.GetDirectoryName(Path.GetFullPath(path));
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            // The bytes go to a sibling temp file first, so the final name only ever receives a
            // file that was written in full.
            string tmp = path + ".tmp";
            File.WriteAllBytes(tmp, bytes);
            if (File.Exists(path)) File.Delete(path);
            File.Move(tmp, path);
        }

        // ---- measurement: Helvetica character widths for printable ASCII, in 1/1000 em --------------------------

        private static readonly short[] W =
        {
            278,278,355,556,556,889,667,191,333,333,389,584,278,333,278,278,556,556,556,556,
            556,556,556,556,556,556,278,278,584,584,584,556,1015,667,667,722,722,667,611,778,
            722,278,500,667,556,833,722,778,667,778,722,667,611,722,667,944,667,667,611,278,
            278,278,469,556,333,556,556,500,556,556,278,556,556,222,222,500,222,833,556,556,
            556,556,333,500,278,556,500,722,500,500,500,334,260,334,584,278
        };

        /// <summary>Width of s, in points, at size. Platform-independent (unlike Graphics.MeasureString).</summary>
        public static double Measure(string s, double size, bool bold)
        {
            if (string.IsNullOrEmpty(s)) return 0;
            double w = 0;
            string ansi = Ansi(s);
            for (int i = 0; i < ansi.Length; i++)
            {
                int c = ansi[i];
                int glyph = (c >= 32 && c < 128) ? W[c - 32] : 556;   // anything outside printable ASCII is taken as half an em
                w += glyph;
            }
            // Bold is estimated by widening the regular widths by 6%, not taken from its own
            // table.
            return w * size / 1000.0 * (bold ? 1.06 : 1.0);
        }

        /// <summary>text, truncated with an ellipsis until it fits inside max points at size.</summary>
        public static string Fit(string s, double size, bool bold, double max)
        {
            // Null comes back as an empty string. Text that already fits is returned unchanged.
            if (string.IsNullOrEmpty(s) || Measure(s, size, bold) <= max) return s ?? "";
            string t = s;
            while (t.Length > 1 && Measure(t + "…", size, bold) > max) t = t.Substring(0, t.Length - 1);
            return t.TrimEnd() + "…";
        }

        /// <summary>Greedy word-wrap of s to at most max points per line, never more than most lines (the last one
        ///  ellipsised rather than overspilled); every line is fitted to that width.</summary>
        public static List<string> Wrap(string s, double size, bool bold, double max, int most)
        {
            var lines = new List<string>();
            if (string.IsNullOrEmpty(s)) return lines;
            string[] words = s.Split(' ');
            string line = "";
            foreach (string w in words)
            {
                string trial = line.Length == 0 ? w : line + " " + w;
                // A word wider than max is still placed alone on an empty line. The Fit pass
                // further down shortens it.
                if (Measure(trial, size, bold) <= max || line.Length == 0) { line = trial; continue; }
                lines.Add(line);
                line = w;
            }
            if (line.Length > 0) lines.Add(line);
            if (lines.Count > most && most > 0)
            {
                string joined = string.Join(" ", lines.GetRange(most - 1, lines.Count - most + 1).ToArray());
                lines.RemoveRange(most - 1, lines.Count - most + 1);
                lines.Add(Fit(joined, size, bold, max));
            }
            for (int i = 0; i < lines.Count; i++) lines[i] = Fit(lines[i], size, bold, max);
            return lines;
        }

        /// <summary>Characters the standard Helvetica (WinAnsi) cannot carry, mapped to a form it can.</summary>
        public static string Ansi(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new StringBuilder(s.Length);
            foreach (char c in s)
            {
                switch (c)
                {
                    // The middle dot and the multiplication sign are below 256, so they pass
                    // through unchanged.
                    case '·': sb.Append('·'); break;
                    // Typographic dashes, the ellipsis and curly quotes move to their WinAnsi code
                    // points between 0x80 and 0x9F. Latin-1 writes each one as that single byte,
                    // and the WinAnsiEncoding fonts read it back as the punctuation.
                    case '—': sb.Append('\u0097'); break;
                    case '–': sb.Append('\u0096'); break;
                    case '…': sb.Append('\u0085'); break;
                    case '‘': sb.Append('\u0091'); break;
                    case '’': sb.Append('\u0092'); break;
                    case '“': sb.Append('\u0093'); break;
                    case '”': sb.Append('\u0094'); break;
                    case '×': sb.Append('×'); break;
                    case '→': sb.Append("->"); break;
                    case '›':
                    case '▸': sb.Append('>'); break;
                    case '└': sb.Append("- "); break;
                    case '✓': sb.Append("ok"); break;
                    case '✕': sb.Append('x'); break;
                    case '≈': sb.Append('~'); break;
                    case '\t': sb.Append(' '); break;
                    default:
                        // Line breaks become spaces. Other control characters below 32 fall
                        // through and are dropped.
                        if (c == '\r' || c == '\n') sb.Append(' ');
                        else if (c >= 32)
                        {
                            // Latin-1 survives the one-byte-per-character stream (WinAnsi == Latin-1 from 160 up),
                            // so any character below 256 is kept; anything beyond is swapped for '?'.
                            if (c < 256) sb.Append(c); else sb.Append('?');
                        }
                        break;
                }
            }
            return sb.ToString();
        }

        // ---- encoding: 8-bit string literals, octal escapes (ISO 32000-1) --------------------------------------

        private static string Escape(string s)
        {
            string a = Ansi(s);
            var sb = new StringBuilder(a.Length + 8);
            foreach (char c in a)
            {
                int code = c;
                // Parentheses and backslash delimit literal strings, so they are escaped with a
                // backslash.
                if (c == '(' || c == ')' || c == '\\') sb.Append('\\').Append(c);
                else if (code < 32 || code > 126) sb.Append('\\').Append(Convert.ToString(code & 0xFF, 8).PadLeft(3, '0'));
                else sb.Append(c);
            }
            return sb.ToString();
        }

        private static string Rgb(int rgb)
        {
            // Each byte of the 0xRRGGBB value is scaled to 0–1. For example, 0x8A8F98 gives "0.541
            // 0.561 0.596".
            return N(((rgb >> 16) & 255) / 255.0) + " " + N(((rgb >> 8) & 255) / 255.0) + " " + N((rgb & 255) / 255.0);
        }

        /// <summary>
        /// Rounds to three decimals, drops trailing zeros and always uses '.', so 7.5 gives "7.5"
        /// and 842 gives "842".
        /// </summary>
        private static string N(double v) { return Math.Round(v, 3).ToString("0.###", CultureInfo.InvariantCulture); }

        private static void Put(Stream s, string text) { byte[] b = Latin1.GetBytes(text); s.Write(b, 0, b.Length); }

        /// <summary>
        /// Code page 28591 maps each character below 256 to a single byte of the same value.
        /// </summary>
        private static readonly Encoding Latin1 = Encoding.GetEncoding(28591);
    }
}
