/*
 * Reads the loose pieces of a title block out of a text DXF file and defines the title-block
 * template model with its JSON form. Read walks the file as group-code/value line pairs and tracks
 * the current section. In ENTITIES it gathers each entity's values per code and, when the next
 * code 0 arrives, passes them to Take. Take turns lines and polylines into segments, TEXT and
 * MTEXT into words (using Plain, TextAlign and InlineWidth), and inserts and OLE frames into
 * boxes. TbTemplate holds paper, margins, a strip grid and a band grid with bricks placed on them,
 * and free boxes; Copy makes it independent, ToJson and FromJson round-trip it, and Signature
 * hashes its layout.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace LandscapeSuite.Core.TitleBlocks
{
    // ============================================================
    //  TbDxf - reads the loose pieces of an existing title block out of a DXF
    //  file: its lines, its words, its inserts and OLE frames, and its units
    // ============================================================
    public static class TbDxf
    {
        /// <summary>
        /// DXF writes numbers with a '.' decimal point, so every parse here uses the invariant
        /// culture rather than the machine's locale.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// The file is read as pairs: a line with an integer group code, then a line with its
        /// value. Code 0 starts a new entity or section marker. Code 2 right after SECTION names
        /// the section. In HEADER, code 9 names a variable and a later code 70 carries its value.
        /// </summary>
        public static TbLooseInput Read(string path)
        {
            TbLooseInput inp = new TbLooseInput { FileName = Path.GetFileName(path) };
            // Name of the section being read, or null outside any section; only HEADER and
            // ENTITIES are acted on.
            string section = null;
            bool sectionNameNext = false;
            // Set after the $INSUNITS variable name, so that the next code 70 is taken as the
            // units value.
            bool unitsNext = false;
            // Values of the entity being built, keyed by group code. A code can repeat, for
            // example one 10/20 pair per polyline vertex, so each key keeps its values in file
            // order.
            Dictionary<int, List<string>> cur = null;
            string curType = null;
            // Ordered extended-data pairs, kept only for OLE2FRAME, where a marker code and the
            // value after it must be read together.
            List<KeyValuePair<int, string>> seq = null;

            // Hands the finished entity to Take and clears it. It must run before a new entity
            // starts and once more at end of file, or the last entity would be lost.
            Action flush = () =>
            {
                if (cur == null) return;
                // An entity whose conversion throws is dropped, and the rest of the file is still
                // read.
                try { Take(inp, curType, cur, seq); }
                catch { }
                cur = null;
            };

            // The reader is told to detect a byte-order mark, so files with a BOM in another
            // encoding are still decoded.
            using (StreamReader reader = new StreamReader(path, Encoding.UTF8, true))
            {
                string codeLine;
                while ((codeLine = reader.ReadLine()) != null)
                {
                    // A code line with no value line after it is a truncated pair, and reading
                    // stops there.
                    string value = reader.ReadLine();
                    if (value == null) break;
                    int code;
                    // A pair whose code line is not an integer is skipped, value included, so the
                    // reader stays aligned on pairs.
                    if (!int.TryParse(codeLine.Trim(), out code)) continue;

                    // Code 0 always closes the previous entity first, whatever the new name turns
                    // out to be.
                    if (code == 0)
                    {
                        flush();
                        string name = value.Trim();
                        // Only names met inside ENTITIES start a new collection. Section markers
                        // and entities in other sections leave cur null, so their codes are
                        // ignored.
                        if (name == "SECTION") sectionNameNext = true;
                        else if (name == "ENDSEC") section = null;
                        else if (section == "ENTITIES")
                        {
                            curType = name;
                            cur = new Dictionary<int, List<string>>();
                            // Only OLE2FRAME needs extended data in order; for other types seq is
                            // null and nothing is queued.
                            seq = name == "OLE2FRAME" ? new List<KeyValuePair<int, string>>() : null;
                        }
                    }
                    else if (sectionNameNext && code == 2)
                    {
                        section = value.Trim();
                        sectionNameNext = false;
                    }
                    else if (section == "HEADER")
                    {
                        // Any other header variable name clears the flag, so a later unrelated
                        // code 70 is not mistaken for the units.
                        if (code == 9) unitsNext = value.Trim() == "$INSUNITS";
                        else if (unitsNext && code == 70)
                        {
                            int units;
                            // An unparsable units value leaves InsUnits as it was, but the flag is
                            // still cleared.
                            if (int.TryParse(value.Trim(), out units)) inp.InsUnits = units;
                            unitsNext = false;
                        }
                    }
                    else if (cur != null && code != 310)   // 310 carries binary chunks
                    {
                        // Codes of 1000 and above are extended data. Their trimmed values go into
                        // seq as well as into the per-code map.
                        if (seq != null && code >= 1000)
                            seq.Add(new KeyValuePair<int, string>(code, value.Trim()));
                        List<string> values;
                        // Untrimmed values are stored, because S joins text chunks as they are and
                        // D trims before parsing.
                        if (!cur.TryGetValue(code, out values)) cur[code] = values = new List<string>();
                        values.Add(value);
                    }
                }
                // Flushes the entity still open when the file ends without a trailing code 0.
                flush();
            }
            return inp;
        }

        /// <summary>
        /// Returns the index-th value of a code as a double. A missing code, too few values, or
        /// unparsable text all give dflt; for example, D(e, 40, 0, 2.5) gives 2.5 when a text has
        /// no height.
        /// </summary>
        private static double D(Dictionary<int, List<string>> e, int code, int index = 0, double dflt = 0)
        {
            List<string> values;
            double v;
            if (!e.TryGetValue(code, out values) || values.Count <= index
                || !double.TryParse(values[index].Trim(), NumberStyles.Float, Inv, out v))
                return dflt;
            return v;
        }

        /// <summary>
        /// Joins every value stored for a code in file order. This rebuilds MTEXT text split over
        /// repeated code 3 chunks; a missing code gives "".
        /// </summary>
        private static string S(Dictionary<int, List<string>> e, int code)
        {
            List<string> values;
            if (!e.TryGetValue(code, out values) || values.Count <= 0) return "";
            return string.Join("", values);
        }

        /// <summary>
        /// Converts one collected entity into loose input by type. Types not handled here are
        /// dropped without notice.
        /// </summary>
        private static void Take(TbLooseInput inp, string type, Dictionary<int, List<string>> e,
                                 List<KeyValuePair<int, string>> seq)
        {
            // Code 67 set to 1 marks a paper-space entity; only model-space pieces are taken.
            if (S(e, 67).Trim() == "1") return;   // paper space

            if (type == "LINE")
            {
                // Start point from 10/20 and end point from 11/21; a missing coordinate reads as
                // 0.
                inp.Lines.Add(new TbSeg(D(e, 10), D(e, 20), D(e, 11), D(e, 21)));
                return;
            }

            // Vertices are the repeated 10/20 values, paired by index. Bulges are not read, so arc
            // segments come out as straight chords.
            if (type == "LWPOLYLINE")
            {
                List<string> xs;
                if (!e.TryGetValue(10, out xs)) return;
                int n = xs.Count;
                // Bit 1 of flag code 70 marks a closed polyline.
                bool closed = ((int)D(e, 70) & 1) != 0;
                // n vertices give n-1 open segments. For example, 4 vertices give 3 segments, plus
                // a fourth from the last vertex back to the first when closed.
                for (int i = 0; i + 1 < n; i++)
                    inp.Lines.Add(new TbSeg(D(e, 10, i), D(e, 20, i), D(e, 10, i + 1), D(e, 20, i + 1)));
                // The closing segment needs at least three vertices, so a closed two-vertex
                // polyline does not get the same segment drawn back over itself.
                if (closed && n > 2)
                    inp.Lines.Add(new TbSeg(D(e, 10, n - 1), D(e, 20, n - 1), D(e, 10, 0), D(e, 20, 0)));
                return;
            }

            if (type == "MTEXT" || type == "TEXT")
            {
                // MTEXT keeps overflow chunks in code 3 ahead of the final chunk in code 1, so the
                // chunks are joined in that order.
                string raw = type == "MTEXT" ? S(e, 3) + S(e, 1) : S(e, 1);
                string text = Plain(raw);
                if (text.Trim().Length == 0) return;
                TbLooseWord w = new TbLooseWord
                {
                    X = D(e, 10), Y = D(e, 20), H = D(e, 40, 0, 2.5), Text = text,
                    Underlined = raw.Contains("\\L") || raw.IndexOf("%%u", StringComparison.OrdinalIgnoreCase) >= 0
                };
                // Code 7 is the text style name; it is empty when absent.
                w.Style = S(e, 7).Trim();
                if (type == "MTEXT")
                {
                    // MTEXT attachment points 1 to 9 run top-left to bottom-right row by row, so
                    // subtracting 1 gives the same 0 to 8 index that TextAlign returns. A missing
                    // or out-of-range value gives 0, top-left.
                    int attach = (int)D(e, 71, 0, 1);
                    // For example, attach 5 (middle centre) gives 4, which matches TextAlign(4,
                    // 0).
                    w.Align = attach >= 1 && attach <= 9 ? attach - 1 : 0;
                    w.Wf = InlineWidth(raw);
                }
                else
                {
                    // TEXT alignment comes from horizontal code 72 and vertical code 73, both
                    // defaulting to 0 (left, baseline).
                    w.Align = TextAlign((int)D(e, 72), (int)D(e, 73));
                    // For TEXT, the width factor is code 41, defaulting to 1; MTEXT carries it
                    // inline instead.
                    w.Wf = D(e, 41, 0, 1);
                }
                inp.Words.Add(w);
                return;
            }

            if (type == "INSERT")
            {
                // Blocks are not expanded. Each insert becomes a 10-by-10 square around its
                // insertion point, scaled by the X scale (code 41). For example, x=100 with scale
                // 2 gives 90 to 110.
                double x = D(e, 10), y = D(e, 20), scale = D(e, 41, 0, 1);
                inp.Things.Add(new TbLooseThing
                {
                    Name = S(e, 2).Trim(),
                    X1 = x - 5 * scale, Y1 = y - 5 * scale, X2 = x + 5 * scale, Y2 = y + 5 * scale,
                    Rot = D(e, 50)
                });
                return;
            }

            if (type == "OLE2FRAME")
            {
                // An OLE frame's corners are in 10/20 and 11/21.
                double x1 = D(e, 10), y1 = D(e, 20), x2 = D(e, 11), y2 = D(e, 21);
                // Equal x values are taken to mean no usable corners. In that case the size is
                // looked for in extended data, and the box is placed at the origin.
                if (x1 == x2 && seq != null)
                {
                    // no corners - take the size from the extended data
                    double width = 0, height = 0;
                    // Scans adjacent pairs in order, looking for a 1070 marker followed by a 1040
                    // real value.
                    for (int s = 0; s + 1 < seq.Count; s++)
                    {
                        double u;
                        // A marker value of 41 gives the width and 42 gives the height. Only the
                        // first match of each is used, because later ones are ignored once the
                        // value is non-zero.
                        if (seq[s].Key == 1070 && seq[s + 1].Key == 1040
                            && double.TryParse(seq[s + 1].Value, NumberStyles.Float, Inv, out u))
                        {
                            if (seq[s].Value == "41" && width == 0) width = u;
                            else if (seq[s].Value == "42" && height == 0) height = u;
                        }
                    }
                    // "OLE?" names a box whose size came from extended data and whose position is
                    // unknown; when no marker is found it stays 0 by 0.
                    inp.Things.Add(new TbLooseThing { Name = "OLE?", Ole = true, X1 = 0, Y1 = 0, X2 = width, Y2 = height });
                    return;
                }
                // The corners are normalised, so X1/Y1 are always the lower values whatever order
                // the file gave them in.
                inp.Things.Add(new TbLooseThing
                {
                    Name = "OLE", Ole = true,
                    X1 = Math.Min(x1, x2), Y1 = Math.Min(y1, y2), X2 = Math.Max(x1, x2), Y2 = Math.Max(y1, y2)
                });
            }
        }

        /// <summary>
        /// Maps TEXT horizontal code h and vertical code v to an index row*3+col. Rows run 0 top, 1
        /// middle, 2 bottom; columns run 0 left, 1 centre, 2 right. For example, h=2 and v=3 give 2
        /// (top right), and h=0 and v=0 give 6 (bottom left).
        /// </summary>
        public static int TextAlign(int h, int v)
        {
            // h=4 (middle) is centred as well as vertically middled; every h other than 1, 2 or 4
            // falls back to the left column.
            int col = (h == 1 || h == 4) ? 1 : h == 2 ? 2 : 0;
            // v=3 is top and v=2 is middle. Baseline and bottom both map to row 2, unless h=4
            // forces the middle row.
            int row = v == 3 ? 0 : (v == 2 || h == 4) ? 1 : 2;
            return row * 3 + col;
        }

        /// <summary>
        /// Reads the width factor from the first \W...; code in MTEXT, for example "\W0.8;Title"
        /// gives 0.8. Only values strictly between 0.05 and 10 are kept; no code, a missing ';', an
        /// empty or unparsable value, or one out of range all give 1.
        /// </summary>
        public static double InlineWidth(string raw)
        {
            string s = raw ?? "";
            // The match is ordinal and case-sensitive, so a lowercase \w is not read.
            int at = s.IndexOf("\\W", StringComparison.Ordinal);
            if (at < 0) return 1;
            int end = s.IndexOf(';', at);
            double w;
            // The number sits between the two-character code and the ';'. end <= at+2 means there
            // is no ';' after it, or no digits before it.
            if (end <= at + 2
                || !double.TryParse(s.Substring(at + 2, end - at - 2), NumberStyles.Float, Inv, out w)
                || !(w > 0.05) || !(w < 10))
                return 1;
            return w;
        }

        /// <summary>
        /// Reduces MTEXT or TEXT markup to plain words. Braces go away, single-letter toggles are
        /// dropped, \P becomes a space, and codes that take an argument are skipped up to their
        /// ';'. For example, "{\fArial|b1;Site\PPlan}" gives "Site Plan".
        /// </summary>
        public static string Plain(string raw)
        {
            StringBuilder sb = new StringBuilder();
            string s = raw ?? "";
            for (int i = 0; i < s.Length; i++)
            {
                char ch = s[i];
                // Brace grouping only scopes formatting, so dropping the braces loses no text.
                if (ch == '{' || ch == '}') continue;
                if (ch == '\\' && i + 1 < s.Length)
                {
                    char next = s[i + 1];
                    // Underline, overline and strike-through on/off switches take no argument, so
                    // only the two characters are skipped.
                    if ("LlOoKk".IndexOf(next) >= 0) { i++; continue; }
                    // A paragraph break becomes a space, so multi-line MTEXT reads as one line of
                    // words.
                    if (next == 'P') { sb.Append(' '); i++; continue; }
                    // These codes carry an argument ended by ';'. If no ';' follows, the backslash
                    // is kept as text and the rest is read normally.
                    if ("fFHhCcTtQqWwAp".IndexOf(next) >= 0)
                    {
                        int end = s.IndexOf(';', i);
                        if (end > 0) { i = end; continue; }
                    }
                }
                sb.Append(ch);
            }
            // TEXT control codes are handled after the markup. Underline toggles are removed, and
            // %%c and %%d become the diameter and degree signs.
            return sb.ToString().Replace("%%u", "").Replace("%%U", "").Replace("%%c", "Ø").Replace("%%d", "°");
        }
    }

    // ============================================================
    //  TbPerson - one contact; Roles may hold several, ';'-separated
    // ============================================================
    public sealed class TbPerson
    {
        public string Name = "", Roles = "";

        /// <summary>
        /// True when any ';'-separated entry of Roles matches the role, ignoring surrounding spaces
        /// and case. For example, Roles "Designer; Checker" takes "checker". A null role is treated
        /// as empty.
        /// </summary>
        public bool Takes(string role)
        {
            foreach (string part in (Roles ?? "").Split(';'))
                if (string.Equals(part.Trim(), (role ?? "").Trim(),
                                  StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }
    }

    // ============================================================
    //  TbParty - one party on the title block: role, name, logo and detail lines
    // ============================================================
    public sealed class TbParty
    {
        /// <summary>
        /// Lines holds the party's detail lines below its name, in display order.
        /// </summary>
        public string Role = "", Name = "", Logo = "";
        public List<string> Lines = new List<string>();
    }

    // ============================================================
    //  TbTouch - grid lines moved off their fitted place
    // ============================================================
    public sealed class TbTouch
    {
        /// <summary>
        /// Either list may be null. That state survives the JSON round trip, because NumsFrom
        /// returns null for anything that is not an array.
        /// </summary>
        public List<double> StripRows;
        public List<double> BandCols;
    }

    // ============================================================
    //  TbGridSpec - a grid of column widths and row heights, in mm
    // ============================================================
    public sealed class TbGridSpec
    {
        public List<double> Cols = new List<double>();   // widths, west->east
        public List<double> Rows = new List<double>();   // heights, north->south
        /// <summary>
        /// Width and Height are summed again on every call, so they stay in step with the lists
        /// without caching.
        /// </summary>
        public double Width { get { double t = 0; foreach (double c in Cols) t += c; return t; } }
        public double Height { get { double t = 0; foreach (double h in Rows) t += h; return t; } }
        /// <summary>
        /// A grid with no columns or no rows counts as empty, and HasStrip/HasBand then treat that
        /// grid as absent.
        /// </summary>
        public bool Empty { get { return Cols.Count == 0 || Rows.Count == 0; } }

        public TbGridSpec Copy()
        {
            // New lists are made, so changing the copy's widths or heights leaves the original
            // alone.
            return new TbGridSpec { Cols = new List<double>(Cols), Rows = new List<double>(Rows) };
        }
    }

    // ============================================================
    //  TbBrick - one cell (or span of cells) placed on a strip or band grid
    // ============================================================
    public sealed class TbBrick
    {
        /// <summary>
        /// Area is expected to be "strip" or "band" (TbTemplate.AreaStrip/AreaBand). FromJson turns
        /// any other area into strip.
        /// </summary>
        public string Id = "", Kind = "spacer", Area = "strip";
        public int Col, Row;
        public int ColSpan = 1, RowSpan = 1;
        public string Label = "";
        public bool ShowLabel = true;
        public bool Required;
        public double TextMm = 2.5, LabelMm = 1.8;
        public Dictionary<string, string> Opt = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public string Asked = "";

        /// <summary>
        /// A brick with a non-empty Asked text is doubtful.
        /// </summary>
        public bool Doubtful { get { return !string.IsNullOrEmpty(Asked); } }

        /// <summary>
        /// Returns dflt when the key is absent or its stored value is null. A null key is looked up
        /// as "", and keys match without regard to case.
        /// </summary>
        public string Option(string key, string dflt)
        {
            string v;
            if (!Opt.TryGetValue(key ?? "", out v) || v == null) return dflt;
            return v;
        }

        /// <summary>
        /// Parses the option as an invariant-culture integer; a missing, empty or non-numeric
        /// option gives dflt.
        /// </summary>
        public int OptionInt(string key, int dflt)
        {
            int v;
            if (!int.TryParse(Option(key, ""), NumberStyles.Integer, CultureInfo.InvariantCulture, out v)) return dflt;
            return v;
        }

        /// <summary>
        /// MemberwiseClone copies the value fields and the string references. Only Opt is a mutable
        /// reference, so it is the one rebuilt, keeping its case-insensitive comparer.
        /// </summary>
        public TbBrick Copy()
        {
            TbBrick b = (TbBrick)MemberwiseClone();
            b.Opt = new Dictionary<string, string>(Opt, StringComparer.OrdinalIgnoreCase);
            return b;
        }
    }

    // ============================================================
    //  TbTemplate - the title block: paper and margins, a strip grid and a band
    //  grid with the bricks placed on them, free boxes, and its JSON form
    // ============================================================
    public sealed class TbTemplate
    {
        public string Id = "", Name = "";
        public const string AreaStrip = "strip", AreaBand = "band";   // which grid a brick sits in

        public string Shape = "strip";          // strip / band / both
        public const string ShapeStrip = "strip", ShapeBand = "band", ShapeBoth = "both";

        public string Paper = "A1";
        public double MarginL = 20, MarginR = 10, MarginT = 10, MarginB = 10;   // mm
        public bool FrameOn = true;
        public double FrameMm = 0.5, LineMm = 0.25;

        public TbGridSpec Strip = new TbGridSpec();
        public TbGridSpec Band  = new TbGridSpec();

        public List<TbBrick> Bricks = new List<TbBrick>();

        public const string RevDown = "down", RevUp = "up";
        public string RevDir = RevDown;

        public string DatePattern = "d MMM yyyy";

        public string RevStyle = "letters";      // letters / numbers

        public string Font = "Arial";

        /// <summary>
        /// Touched is keyed without regard to case. Each entry records grid lines moved off their
        /// fitted place; see TbTouch.
        /// </summary>
        public Dictionary<string, TbTouch> Touched = new Dictionary<string, TbTouch>(StringComparer.OrdinalIgnoreCase);

        public string ImportedFrom = "";

        public string NumPrints = NumCells;
        public const string NumCells = "cells", NumLine = "line";

        public string KeyPlanWay = KpSuite;
        public const string KpSuite = "suite", KpXref = "xref";

        public TbTeaching Teach;

        public List<TbBox> Boxes = new List<TbBox>();

        public static readonly string[] Papers = { "A0", "A1", "A2", "A3" };

        /// <summary>
        /// A grid counts only when the shape allows it and the grid has both columns and rows.
        /// Shape "both" allows either.
        /// </summary>
        public bool HasStrip { get { return Shape != ShapeBand && !Strip.Empty; } }
        public bool HasBand { get { return Shape != ShapeStrip && !Band.Empty; } }

        /// <summary>
        /// Any area other than "band", including null, selects the strip grid.
        /// </summary>
        public TbGridSpec GridOf(string area) { return area == AreaBand ? Band : Strip; }

        /// <summary>
        /// Gives ISO A sizes in millimetres as landscape width by height, with case and spaces
        /// ignored. A4 is known here though Papers does not list it; an unknown name gives 0 by 0
        /// and false.
        /// </summary>
        public static bool PaperSize(string paper, out double w, out double h)
        {
            switch ((paper ?? "").Trim().ToUpperInvariant())
            {
                case "A0": w = 1189; h = 841; return true;
                case "A1": w = 841;  h = 594; return true;
                case "A2": w = 594;  h = 420; return true;
                case "A3": w = 420;  h = 297; return true;
                case "A4": w = 297;  h = 210; return true;
                default:   w = 0; h = 0; return false;
            }
        }

        /// <summary>
        /// Matches a drawn sheet to a named paper in either orientation, within 3 mm on each side.
        /// For example, 592 by 843 gives "A1"; no match gives "".
        /// </summary>
        public static string PaperOf(double w, double h)
        {
            double W = Math.Max(w, h), H = Math.Min(w, h);
            foreach (string p in new[] { "A0", "A1", "A2", "A3", "A4" })
            {
                double pw, ph; PaperSize(p, out pw, out ph);
                if (Math.Abs(W - pw) <= 3 && Math.Abs(H - ph) <= 3) return p;
            }
            return "";
        }

        /// <summary>
        /// Returns the first brick with exactly this id, skipping null entries; the comparison is
        /// case-sensitive.
        /// </summary>
        public TbBrick Find(string id)
        {
            foreach (TbBrick b in Bricks) if (b != null && b.Id == id) return b;
            return null;
        }

        /// <summary>
        /// Returns "b" plus one more than the largest number found in ids of the form
        /// b&lt;number&gt;. For example, ids b1, b7 and x3 give "b8", and no numbered ids give
        /// "b1".
        /// </summary>
        public string NewId()
        {
            int n = 0;
            foreach (TbBrick b in Bricks)
            {
                int i; if (b != null && b.Id != null && b.Id.StartsWith("b", StringComparison.Ordinal)
                       && int.TryParse(b.Id.Substring(1),
                           NumberStyles.Integer, CultureInfo.InvariantCulture, out i)) n = Math.Max(n, i);
            }
            return "b" + (n + 1).ToString(CultureInfo.InvariantCulture);
        }

        public List<TbBrick> OfKind(string kind)
        {
            List<TbBrick> r = new List<TbBrick>();
            foreach (TbBrick b in Bricks) if (b != null && b.Kind == kind) r.Add(b);
            return r;
        }

        // ---- copy / serialise ----

        public TbTemplate Copy()
        {
            // Makes a deep copy. Grids, bricks, boxes, the teaching and every touched list are
            // rebuilt, so editing the copy never reaches the original. Null bricks and boxes are
            // left out of the copy.
            TbTemplate t = (TbTemplate)MemberwiseClone();
            t.Strip = Strip.Copy();
            t.Band = Band.Copy();
            t.Bricks = new List<TbBrick>();
            foreach (TbBrick b in Bricks) if (b != null) t.Bricks.Add(b.Copy());
            // A fresh case-insensitive dictionary replaces the one MemberwiseClone shared; it is
            // filled further down.
            t.Touched = new Dictionary<string, TbTouch>(StringComparer.OrdinalIgnoreCase);
            t.Boxes = new List<TbBox>();
            foreach (TbBox x in Boxes) if (x != null) t.Boxes.Add(x.Copy());
            t.Teach = Teach == null ? null : Teach.Copy();
            // Null lists stay null in the copy.
            foreach (KeyValuePair<string, TbTouch> kv in Touched)
                t.Touched[kv.Key] = new TbTouch
                    { StripRows = kv.Value.StripRows == null ? null : new List<double>(kv.Value.StripRows),
                      BandCols  = kv.Value.BandCols  == null ? null : new List<double>(kv.Value.BandCols) };
            return t;
        }

        /// <summary>
        /// Builds the JSON text by hand, in a fixed key order. FromJson reads the same short keys
        /// back, and Signature hashes this exact text, so changing the order or a key changes every
        /// signature.
        /// </summary>
        public string ToJson()
        {
            StringBuilder sb = new StringBuilder("{");
            // "v" is written as 1 and FromJson does not read it.
            Json.Prop(sb, "v", "1", true);
            Json.Prop(sb, "id", Id ?? "", true);
            Json.Prop(sb, "name", Name ?? "", true);
            Json.Prop(sb, "shape", Shape ?? ShapeStrip, true);
            Json.Prop(sb, "paper", Paper ?? "A1", true);
            Num(sb, "ml", MarginL);
            Num(sb, "mr", MarginR);
            Num(sb, "mt", MarginT);
            Num(sb, "mb", MarginB);
            sb.Append("\"frame\":").Append(FrameOn ? "true" : "false").Append(',');
            Num(sb, "fmm", FrameMm);
            Num(sb, "lmm", LineMm);
            Json.Prop(sb, "rev", RevDir ?? RevDown, true);
            Json.Prop(sb, "date", DatePattern ?? "d MMM yyyy", true);
            Json.Prop(sb, "revStyle", RevStyle ?? "letters", true);
            Json.Prop(sb, "font", Font ?? "Arial", true);
            Json.Prop(sb, "from", ImportedFrom ?? "", true);
            // num and kp are written only when they differ from their defaults. FromJson falls
            // back to those defaults when they are absent.
            if (NumPrints == NumLine) Json.Prop(sb, "num", NumLine, true);
            if (KeyPlanWay == KpXref) Json.Prop(sb, "kp", KpXref, true);
            if (Teach != null) sb.Append("\"teach\":").Append(Teach.ToJson()).Append(',');

            // The boxes array is left out when there are no boxes.
            if (Boxes.Count > 0)
            {
                sb.Append("\"boxes\":[");
                for (int i = 0; i < Boxes.Count; i++)
                {
                    TbBox x = Boxes[i];
                    if (i > 0) sb.Append(',');
                    sb.Append('{');
                    Json.Prop(sb, "id", x.Id ?? "", true);
                    Json.Prop(sb, "n", x.Name ?? "", true);
                    Json.Prop(sb, "g", x.Group ?? "", true);
                    Json.Prop(sb, "k", x.Kind ?? "words", true);
                    Num(sb, "x", x.X);
                    Num(sb, "y", x.Y);
                    Num(sb, "w", x.W);
                    Num(sb, "h", x.H);
                    Num(sb, "t", x.TextMm);
                    Num(sb, "turn", x.Turn);
                    Json.PropNum(sb, "cell", x.Cell, true);
                    Json.Prop(sb, "lab", x.Label ?? "", true);
                    Json.Prop(sb, "v", x.Value ?? "", true);
                    Json.Prop(sb, "from", x.ComesFrom ?? "", true);
                    Json.Prop(sb, "typed", x.TypedIn ?? "", true);
                    Json.Prop(sb, "was", x.Was ?? "", true);
                    Json.Prop(sb, "ask", x.Asked ?? "", true);
                    Json.Prop(sb, "askKey", x.AskKey ?? "", true);
                    sb.Append("\"must\":").Append(x.Must ? "true" : "false");
                    sb.Append('}');
                }
                sb.Append("],");
            }

            // Grids are always written, even when empty; a null list is written as null.
            sb.Append("\"strip\":"); GridJson(sb, Strip); sb.Append(',');
            sb.Append("\"band\":");  GridJson(sb, Band);  sb.Append(',');

            // A touched entry with a null value is skipped, so it does not survive the round trip.
            sb.Append("\"touched\":{");
            bool first = true;
            foreach (KeyValuePair<string, TbTouch> kv in Touched)
            {
                if (kv.Value == null) continue;
                if (!first) sb.Append(',');
                first = false;
                Json.Str(sb, kv.Key);
                sb.Append(":{\"rows\":");
                Nums(sb, kv.Value.StripRows);
                sb.Append(",\"cols\":");
                Nums(sb, kv.Value.BandCols);
                sb.Append('}');
            }
            sb.Append("},");

            // Bricks are written in list order, so reordering bricks changes the JSON and the
            // signature.
            sb.Append("\"bricks\":[");
            for (int i = 0; i < Bricks.Count; i++)
            {
                TbBrick b = Bricks[i];
                if (i > 0) sb.Append(',');
                sb.Append('{');
                Json.Prop(sb, "id", b.Id ?? "", true);
                Json.Prop(sb, "k", b.Kind ?? "spacer", true);
                Json.Prop(sb, "a", b.Area ?? AreaStrip, true);
                Json.PropNum(sb, "c", b.Col, true);
                Json.PropNum(sb, "r", b.Row, true);
                Json.PropNum(sb, "cs", b.ColSpan, true);
                Json.PropNum(sb, "rs", b.RowSpan, true);
                Json.Prop(sb, "label", b.Label ?? "", true);
                sb.Append("\"showLabel\":").Append(b.ShowLabel ? "true" : "false").Append(',');
                sb.Append("\"req\":").Append(b.Required ? "true" : "false").Append(',');
                Num(sb, "t", b.TextMm);
                Num(sb, "lt", b.LabelMm);
                Json.Prop(sb, "asked", b.Asked ?? "", true);
                // Options are written as a string-to-string object; a null value becomes "".
                sb.Append("\"opt\":{");
                bool firstOpt = true;
                foreach (KeyValuePair<string, string> o in b.Opt)
                {
                    if (!firstOpt) sb.Append(',');
                    firstOpt = false;
                    Json.Str(sb, o.Key);
                    sb.Append(':');
                    Json.Str(sb, o.Value ?? "");
                }
                sb.Append("}}");
            }
            sb.Append("]}");
            return sb.ToString();
        }

        /// <summary>
        /// Never throws on bad input. Empty text, text that fails to parse, or a root that is not
        /// an object all give a default template, and each missing field takes its default.
        /// </summary>
        public static TbTemplate FromJson(string json)
        {
            TbTemplate t = new TbTemplate();
            // Whitespace-only input is treated like empty input.
            if (string.IsNullOrWhiteSpace(json)) return t;
            Json.Node root;
            // Any parse exception is swallowed, and the default template is returned.
            try { root = Json.Parse(json); }
            catch { return t; }
            if (root == null || root.Kind != Json.Kind.Obj) return t;

            t.Id = S(root, "id", "");
            t.Name = S(root, "name", "");
            t.Shape = S(root, "shape", ShapeStrip);
            t.Paper = S(root, "paper", "A1");
            t.MarginL = D(root, "ml", 20);
            t.MarginR = D(root, "mr", 10);
            t.MarginT = D(root, "mt", 10);
            t.MarginB = D(root, "mb", 10);
            // Frame is on unless its value's text is exactly "false"; FrameOn therefore defaults
            // to true.
            t.FrameOn = root["frame"] == null || root["frame"].Text != "false";
            t.FrameMm = D(root, "fmm", 0.5);
            t.LineMm = D(root, "lmm", 0.25);
            // Any value other than "up" reads as down. NumPrints, KeyPlanWay and brick Area are
            // normalised to one of their two constants in the same way.
            t.RevDir = S(root, "rev", RevDown) == RevUp ? RevUp : RevDown;
            t.DatePattern = S(root, "date", "d MMM yyyy");
            t.RevStyle = S(root, "revStyle", "letters");
            t.Font = S(root, "font", "Arial");
            t.ImportedFrom = S(root, "from", "");

            // Entries in boxes that are not objects are skipped. A box without "must" gets Must
            // true, and a missing cell gets -1.
            Json.Node boxes = root["boxes"];
            if (boxes != null && boxes.Items != null)
                foreach (Json.Node x in boxes.Items)
                {
                    if (x == null || x.Kind != Json.Kind.Obj) continue;
                    t.Boxes.Add(new TbBox
                    {
                        Id = S(x, "id", ""), Name = S(x, "n", ""), Group = S(x, "g", "project"),
                        Kind = S(x, "k", "words"),
                        X = D(x, "x", 0), Y = D(x, "y", 0), W = D(x, "w", 0), H = D(x, "h", 0),
                        TextMm = D(x, "t", 2.5), Turn = D(x, "turn", 0), Cell = (int)D(x, "cell", -1),
                        Label = S(x, "lab", ""), Value = S(x, "v", ""), ComesFrom = S(x, "from", ""),
                        TypedIn = S(x, "typed", ""), Was = S(x, "was", ""),
                        Asked = S(x, "ask", ""), AskKey = S(x, "askKey", ""),
                        Must = x["must"] == null || x["must"].Text != "false"
                    });
                }

            // Teaching is read by TbTeaching.FromNode.
            t.Teach = TbTeaching.FromNode(root["teach"]);
            t.NumPrints = S(root, "num", NumCells) == NumLine ? NumLine : NumCells;
            t.KeyPlanWay = S(root, "kp", KpSuite) == KpXref ? KpXref : KpSuite;
            // A missing grid comes back as an empty grid, not null.
            t.Strip = GridFrom(root["strip"]);
            t.Band = GridFrom(root["band"]);

            // Entries that are not objects are skipped. A missing or non-array rows or cols list
            // gives null.
            Json.Node touched = root["touched"];
            if (touched != null && touched.Props != null)
                foreach (KeyValuePair<string, Json.Node> kv in touched.Props)
                {
                    if (kv.Value == null || kv.Value.Kind != Json.Kind.Obj) continue;
                    t.Touched[kv.Key] = new TbTouch
                        { StripRows = NumsFrom(kv.Value["rows"]), BandCols = NumsFrom(kv.Value["cols"]) };
                }

            // Spans are clamped to at least 1, and req is true only for the exact text "true".
            Json.Node bricks = root["bricks"];
            if (bricks != null && bricks.Items != null)
                foreach (Json.Node k in bricks.Items)
                {
                    if (k == null || k.Kind != Json.Kind.Obj) continue;
                    TbBrick b = new TbBrick
                    {
                        Id = S(k, "id", ""), Kind = S(k, "k", "spacer"),
                        Area = S(k, "a", AreaStrip) == AreaBand ? AreaBand : AreaStrip,
                        Col = (int)D(k, "c", 0), Row = (int)D(k, "r", 0),
                        ColSpan = Math.Max(1, (int)D(k, "cs", 1)), RowSpan = Math.Max(1, (int)D(k, "rs", 1)),
                        Label = S(k, "label", ""),
                        ShowLabel = k["showLabel"] == null || k["showLabel"].Text != "false",
                        Required = k["req"] != null && k["req"].Text == "true",
                        TextMm = D(k, "t", 2.5), LabelMm = D(k, "lt", 1.8),
                        Asked = S(k, "asked", "")
                    };
                    Json.Node opt = k["opt"];
                    // Option values are read as strings, and a null node gives "".
                    if (opt != null && opt.Props != null)
                        foreach (KeyValuePair<string, Json.Node> o in opt.Props)
                            b.Opt[o.Key] = o.Value != null ? (o.Value.AsString ?? "") : "";
                    // A brick without an id gets the next b<number> among the bricks already read,
                    // so ids given later in the array are not taken into account.
                    if (string.IsNullOrEmpty(b.Id)) b.Id = t.NewId();
                    t.Bricks.Add(b);
                }
            return t;
        }

        // A hash of the layout alone - id, name and source left out.
        public string Signature()
        {
            // Works on a copy with Id, Name and ImportedFrom blanked, so two templates that differ
            // only in those fields get the same signature.
            TbTemplate t = Copy();
            t.Id = "";
            t.Name = "";
            t.ImportedFrom = "";
            // FNV-1a runs over each UTF-16 char of the JSON: XOR the char into the hash, then
            // multiply by the 64-bit prime, letting it wrap.
            ulong hash = 1469598103934665603UL;          // FNV-1a, 64-bit
            foreach (char ch in t.ToJson())
            {
                hash ^= ch;
                hash *= 1099511628211UL;
            }
            // Formatted as 16 lowercase hex digits, zero-padded.
            return hash.ToString("x16", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A null grid is written with both lists as null.
        /// </summary>
        private static void GridJson(StringBuilder sb, TbGridSpec g)
        {
            sb.Append("{\"cols\":");
            Nums(sb, g == null ? null : g.Cols);
            sb.Append(",\"rows\":");
            Nums(sb, g == null ? null : g.Rows);
            sb.Append('}');
        }

        /// <summary>
        /// A null or missing node gives an empty grid, and a missing list becomes empty, so a
        /// loaded template never holds a null Cols or Rows.
        /// </summary>
        private static TbGridSpec GridFrom(Json.Node n)
        {
            TbGridSpec g = new TbGridSpec();
            if (n == null) return g;
            g.Cols = NumsFrom(n["cols"]) ?? new List<double>();
            g.Rows = NumsFrom(n["rows"]) ?? new List<double>();
            return g;
        }

        /// <summary>
        /// A null list is written as the JSON literal null, not as [], so NumsFrom can give null
        /// back.
        /// </summary>
        private static void Nums(StringBuilder sb, List<double> list)
        {
            if (list == null) { sb.Append("null"); return; }
            sb.Append('[');
            for (int i = 0; i < list.Count; i++)
            {
                if (i > 0) sb.Append(',');
                // Values are rounded to 4 decimals, so 12.345678 is written as 12.3457; a round
                // trip is exact only to that precision.
                sb.Append(Math.Round(list[i], 4).ToString("R", CultureInfo.InvariantCulture));
            }
            sb.Append(']');
        }

        /// <summary>
        /// Returns null when the node is absent or not an array. Items that are not numbers are
        /// skipped, so ["1", "x", 2] gives [1, 2].
        /// </summary>
        private static List<double> NumsFrom(Json.Node n)
        {
            if (n == null || n.Kind != Json.Kind.Arr || n.Items == null) return null;
            List<double> r = new List<double>();
            foreach (Json.Node x in n.Items)
            {
                double v;
                if (x != null && double.TryParse(x.Text ?? "", NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                    r.Add(v);
            }
            return r;
        }

        /// <summary>
        /// Writes "key":value, with the value rounded to 4 decimals, and always adds a trailing
        /// comma.
        /// </summary>
        private static void Num(StringBuilder sb, string key, double v)
        {
            Json.Str(sb, key);
            sb.Append(':').Append(Math.Round(v, 4).ToString("R", CultureInfo.InvariantCulture)).Append(',');
        }

        /// <summary>
        /// Returns dflt when the key is missing, the value is JSON null, or it has no string form.
        /// </summary>
        private static string S(Json.Node n, string key, string dflt)
        {
            Json.Node v = n == null ? null : n[key];
            if (v == null || v.Kind == Json.Kind.Null) return dflt;
            return v.AsString ?? dflt;
        }

        /// <summary>
        /// Parses the node's text as an invariant-culture double; missing, null or unparsable
        /// values give dflt.
        /// </summary>
        private static double D(Json.Node n, string key, double dflt)
        {
            Json.Node v = n == null ? null : n[key];
            if (v == null || v.Kind == Json.Kind.Null) return dflt;
            double d;
            if (!double.TryParse(v.Text ?? "", NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return dflt;
            return d;
        }
    }
}
