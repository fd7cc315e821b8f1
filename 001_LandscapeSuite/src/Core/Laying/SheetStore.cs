/*
 * Caches what has been read from each drawing sheet, keyed by its normalised path, and turns those
 * reads into a tab-separated text block that is stored as a project setting. Put, Of, AsOf and All
 * work on two dictionaries under one lock. Put also raises Version and fires Changed. Pack writes
 * a version-and-time line, then one line per row, then optional lines marked "#I", "#S" and "#W";
 * Unpack reads these back through ReadInfo. Keep writes Pack's text only when it differs past the
 * time line, and Kept reads it back. WhyShot, WhyPlan and WhyInput at the end are plain field
 * holders.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core.Laying
{
    /// <summary>What holds the sheets that are read.</summary>
    public static class SheetStore
    {
        /// <summary>
        /// Guards both dictionaries and _version; every read and write of them takes this lock.
        /// </summary>
        static readonly object Gate = new object();
        /// <summary>
        /// _open and _at always share the keys made by K, and compare them ignoring case, so two
        /// paths that differ only in case share one entry.
        /// </summary>
        static readonly Dictionary<string, SheetResult> _open = new Dictionary<string, SheetResult>(StringComparer.OrdinalIgnoreCase);
        static readonly Dictionary<string, DateTime> _at = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Markers in the first field of sheet-data lines; ReadInfo tells them apart from row lines
        /// by this field alone.
        /// </summary>
        public const string InfoHead = "#I";
        public const string SheetHead = "#S";
        public const string ShowsHead = "#W";

        // The one key a sheet is known by: the normalised path of its drawing,
        // so two spellings of the same file land on the same read.
        static string K(string path)
        {
            // If Normalize throws, the raw path is used as the key, and a null path becomes the
            // empty key.
            try { return DrawingPath.Normalize(path) ?? path ?? ""; }
            catch { return path ?? ""; }
        }

        // Raised after a sheet's read has been put or removed, with the path it was put under.
        public static event Action<string> Changed;

        /// <summary>Goes up each time a read is put, removed or kept with the project.</summary>
        public static int Version { get { lock (Gate) { return _version; } } }
        /// <summary>
        /// Changed only under Gate, by Put and by Keep.
        /// </summary>
        static int _version;

        // Keep what the sheet says, keyed by that sheet. A null read removes it.
        public static void Put(string path, SheetResult r)
        {
            // An empty path is ignored: nothing is stored, Version does not move and Changed is
            // not raised.
            if (string.IsNullOrEmpty(path)) return;
            lock (Gate)
            {
                // Removing a path that was never stored still raises Version and fires Changed.
                if (r == null) { _open.Remove(K(path)); _at.Remove(K(path)); }
                else { _open[K(path)] = r; _at[K(path)] = DateTime.Now; }
                _version++;
            }
            // The delegate is copied so that a listener leaving between the check and the call
            // cannot make it null. It is raised after Gate is released, and it gets the path as
            // given, not the normalised key.
            Action<string> ch = Changed;
            if (ch != null) { try { ch(path); } catch (Exception ex) { Fault.Note("SheetStore.Changed — a listener threw", ex); } }
        }
        /// <summary>What is on a sheet, if anyone has read it. Null otherwise.</summary>
        public static SheetResult Of(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            // Hands back the stored object itself, so a caller that changes it changes the cached
            // read.
            lock (Gate) { SheetResult r; return _open.TryGetValue(K(path), out r) ? r : null; }
        }
        /// <summary>When a sheet was last read.</summary>
        public static DateTime AsOf(string path)
        {
            // Gives default(DateTime) when the sheet was never read. Stored times are local, from
            // DateTime.Now.
            lock (Gate) { DateTime t; return _at.TryGetValue(K(path), out t) ? t : default(DateTime); }
        }
        /// <summary>Everything that is read.</summary>
        public static List<KeyValuePair<string, SheetResult>> All()
        {
            // A copy taken under the lock, so callers can enumerate it while others Put. The keys
            // are normalised keys, not the paths callers passed.
            lock (Gate) { return _open.ToList(); }
        }

        // ---- keeping a sheet's read with the project ----

        /// <summary>The project setting a sheet's read is kept under.</summary>
        public static string KeptKey(string path)
        {
            // Lower-cased so that every spelling of a path maps to one setting name, matching the
            // case-blind dictionaries.
            return "pj_paperrows:" + K(path).ToLowerInvariant();
        }

        // One block of text for a whole sheet: a version line with the time of
        // packing, one tab-separated line per row, then the sheet data when
        // the read carries it.
        public static string Pack(SheetResult r)
        {
            if (r == null) return "";
            var sb = new StringBuilder();
            var inv = CultureInfo.InvariantCulture;
            // The "o" format round-trips, and Unpack parses it with RoundtripKind; Keep ignores
            // this line when comparing.
            sb.Append("v1\t").Append(DateTime.Now.ToString("o", inv)).Append('\n');
            foreach (SheetRow row in r.Rows)
            {
                // Field order is the layout Unpack reads by index: fields 0 to 20 are required, 21
                // is Laid, and 22 to 27 are read only when more than 27 fields exist. Kind is
                // written as its integer and doubles use "R" so they read back exactly. XAt fields
                // are empty when HasXAt is false, which makes their parse fail on read.
                string[] fields =
                {
                    row.Sheet, row.SheetWords, row.Viewport, ((int)row.Kind).ToString(inv), row.Count.ToString(inv),
                    row.Grey ? "1" : "0", row.FixIn, row.Key, row.Sentence, string.Join(",", row.Fixes.ToArray()),
                    row.Value.ToString("R", inv), row.Arg, row.Look, row.Den.ToString("R", inv), row.Word,
                    row.Measure, row.Need, row.Xref, row.VpHandle,
                    row.At.X.ToString("R", inv), row.At.Y.ToString("R", inv),
                    row.Laid ? "1" : "0", string.Join(",", row.Handles.ToArray()), string.Join(",", row.XHandles.ToArray()),
                    row.HasXAt ? row.XAt.X.ToString("R", inv) : "", row.HasXAt ? row.XAt.Y.ToString("R", inv) : "",
                    row.ItemId, row.Number.ToString(inv)
                };
                // A tab or a line break inside a field would shift every field after it.
                sb.Append(string.Join("\t", fields.Select(Clean).ToArray())).Append('\n');
            }
            // Sheet data follows the rows only when the read carries it; the count on the "#I"
            // line is not used when reading back.
            if (r.HasInfo)
            {
                sb.Append(InfoHead).Append('\t').Append(r.Info.Count.ToString(inv)).Append('\n');
                foreach (SheetInfo info in r.Info)
                {
                    // Field order (name, words, tab, den, paper, width, height) matches f[1] to
                    // f[7] in ReadInfo.
                    sb.Append(Clean(SheetHead)).Append('\t').Append(Clean(info.Name)).Append('\t').Append(Clean(info.Words))
                      .Append('\t').Append(info.Tab.ToString(inv)).Append('\t').Append(info.Den.ToString("R", inv))
                      .Append('\t').Append(Clean(info.Paper)).Append('\t').Append(info.PaperW.ToString("R", inv))
                      .Append('\t').Append(info.PaperH.ToString("R", inv)).Append('\n');
                    // Each "#W" line repeats its sheet's name so that ReadInfo can attach it to
                    // that sheet.
                    foreach (SheetShows shows in info.Shows)
                    {
                        // Patches are separated by ';', points within a patch by spaces, and x
                        // from y by a comma.
                        sb.Append(ShowsHead).Append('\t').Append(Clean(info.Name)).Append('\t').Append(Clean(shows.Path))
                          .Append('\t').Append(string.Join(";", shows.Patches.Select(Poly).ToArray())).Append('\n');
                    }
                }
            }
            return sb.ToString();
        }

        static string Clean(string s)
        {
            // Null becomes empty; only tab and line feed are replaced, the two separators Unpack
            // splits on.
            return (s ?? "").Replace('\t', ' ').Replace('\n', ' ');
        }

        // One outline as «x,y x,y ...».
        static string Poly(LayPt[] pts)
        {
            if (pts == null) return "";
            var inv = CultureInfo.InvariantCulture;
            // At most three decimals, so points read back only to 0.001: 12.34567 is written
            // "12.346" and 5.0 is written "5".
            return string.Join(" ", pts.Select(q => q.X.ToString("0.###", inv) + "," + q.Y.ToString("0.###", inv)).ToArray());
        }

        static LayPt[] ReadPoly(string s)
        {
            var pts = new List<LayPt>();
            var inv = CultureInfo.InvariantCulture;
            // A pair that is not exactly two parseable numbers is dropped without notice.
            foreach (string pair in (s ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] xy = pair.Split(',');
                double x, y;
                if (xy.Length == 2
                    && double.TryParse(xy[0], NumberStyles.Float, inv, out x)
                    && double.TryParse(xy[1], NumberStyles.Float, inv, out y))
                    pts.Add(new LayPt(x, y));
            }
            return pts.ToArray();
        }

        // Reads one sheet-data line into the result. False when the line is not one.
        static bool ReadInfo(SheetResult r, string[] f)
        {
            // True means the line was consumed, so Unpack does not try it as a row.
            if (f.Length == 0) return false;
            var inv = CultureInfo.InvariantCulture;
            if (f[0] == InfoHead)
            {
                // The count field is not read; the Sheet lines that follow build the list.
                r.HasInfo = true;
                return true;
            }
            // A marker line with too few fields falls through to the last return, which reports it
            // as consumed, so it is skipped rather than read as a row. A number that fails to
            // parse becomes 0.
            if (f[0] == SheetHead && f.Length >= 8)
            {
                int tab;
                int.TryParse(f[3], NumberStyles.Integer, inv, out tab);
                double den;
                double.TryParse(f[4], NumberStyles.Float, inv, out den);
                double pw;
                double.TryParse(f[6], NumberStyles.Float, inv, out pw);
                double ph;
                double.TryParse(f[7], NumberStyles.Float, inv, out ph);
                r.Info.Add(new SheetInfo { Name = f[1], Words = f[2], Tab = tab, Den = den, Paper = f[5], PaperW = pw, PaperH = ph });
                return true;
            }
            if (f[0] == ShowsHead && f.Length >= 3)
            {
                // Attaches to the last sheet added with that name, compared ignoring case. A "#W"
                // line that comes before its "#S" line is dropped.
                SheetInfo info = r.Info.LastOrDefault(i => string.Equals(i.Name, f[1], StringComparison.OrdinalIgnoreCase));
                if (info == null) return true;
                var shows = new SheetShows { Path = f[2] };
                if (f.Length > 3)
                {
                    foreach (string part in f[3].Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        LayPt[] poly = ReadPoly(part);
                        // Patches of fewer than three points are discarded, so a damaged outline
                        // vanishes instead of drawing a line.
                        if (poly.Length >= 3) shows.Patches.Add(poly);
                    }
                }
                info.Shows.Add(shows);
                return true;
            }
            // False only for lines with no marker, which Unpack then reads as rows.
            return f[0] == SheetHead || f[0] == ShowsHead;
        }

        /// <summary>Reads back what Pack wrote. Null when there is nothing or the version is unknown.</summary>
        public static SheetResult Unpack(string path, string packed, out DateTime asOf)
        {
            asOf = default(DateTime);
            if (string.IsNullOrEmpty(packed)) return null;
            // Pack ends with '\n', so the last element is empty; it has one field and is skipped
            // by the length check below.
            string[] lines = packed.Split('\n');
            if (lines.Length == 0 || !lines[0].StartsWith("v1\t", StringComparison.Ordinal)) return null;
            var inv = CultureInfo.InvariantCulture;
            // If the time cannot be parsed, asOf stays default and the rows are still read.
            DateTime.TryParse(lines[0].Substring(3), inv, DateTimeStyles.RoundtripKind, out asOf);
            var res = new SheetResult { Path = path ?? "" };
            for (int li = 1; li < lines.Length; li++)
            {
                string[] d = lines[li].Split('\t');
                // Sheet-data lines and lines with fewer than 21 fields never become rows.
                if (ReadInfo(res, d) || d.Length < 21) continue;

                int kind;
                int.TryParse(d[3], NumberStyles.Integer, inv, out kind);
                int count;
                int.TryParse(d[4], NumberStyles.Integer, inv, out count);
                double value;
                double.TryParse(d[10], NumberStyles.Float, inv, out value);
                double den;
                double.TryParse(d[13], NumberStyles.Float, inv, out den);
                double atX;
                double.TryParse(d[19], NumberStyles.Float, inv, out atX);
                double atY;
                double.TryParse(d[20], NumberStyles.Float, inv, out atY);
                var row = new SheetRow
                {
                    Sheet = d[0], SheetWords = d[1], Viewport = d[2], Kind = (SheetKind)kind, Count = count,
                    Grey = d[5] == "1", FixIn = d[6], Key = d[7], Sentence = d[8], Value = value, Arg = d[11],
                    Look = d[12], Den = den, Word = d[14], Measure = d[15], Need = d[16], Xref = d[17],
                    VpHandle = d[18], At = new LayPt(atX, atY), Laid = d.Length > 21 && d[21] == "1"
                };
                // Older, shorter lines skip this group: a 22-field line gets Laid but no handles,
                // XAt, ItemId or Number.
                if (d.Length > 27)
                {
                    foreach (string h in d[22].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                        row.Handles.Add(h);
                    foreach (string h in d[23].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                        row.XHandles.Add(h);
                    double xx, xy;
                    // Both coordinates must parse; the empty fields Pack writes without XAt leave
                    // HasXAt false.
                    if (double.TryParse(d[24], NumberStyles.Float, inv, out xx)
                        && double.TryParse(d[25], NumberStyles.Float, inv, out xy))
                    {
                        row.XAt = new LayPt(xx, xy);
                        row.HasXAt = true;
                    }
                    row.ItemId = d[26];
                    int number;
                    if (int.TryParse(d[27], NumberStyles.Integer, inv, out number))
                        row.Number = number;
                }
                // A row that is laid no longer needs its scale fixed.
                foreach (string fix in d[9].Split(','))
                {
                    // Empty parts of d[9] are dropped here because the split keeps them.
                    if (fix.Length > 0 && (!row.Laid || fix != "scale"))
                        row.Fixes.Add(fix);
                }
                res.Rows.Add(row);
                // Sheets keeps the order in which sheets first appear, and the first row of a
                // sheet decides its SheetWords.
                if (!res.Sheets.Contains(row.Sheet))
                {
                    res.Sheets.Add(row.Sheet);
                    res.SheetWords[row.Sheet] = row.SheetWords;
                }
            }
            // Rows kept before numbers were written get their place within their sheet.
            foreach (var group in res.Rows.GroupBy(x => x.Sheet, StringComparer.OrdinalIgnoreCase))
            {
                int n = 0;
                foreach (SheetRow row in group)
                {
                    n++;
                    if (row.Number == 0) row.Number = n;
                }
            }
            return res;
        }

        /// <summary>Keep a sheet's read with the project, for the next open.</summary>
        public static void Keep(string path, SheetResult r)
        {
            // Nothing is written for an empty path or a null read, or when DrawingPath.Saved gives
            // null.
            if (string.IsNullOrEmpty(path) || r == null || DrawingPath.Saved(path) == null) return;
            try
            {
                if (Db.GetCurrentProject() == null) return;
                string packed = Pack(r);
                // Only the time line differs: nothing to write.
                if (Body(Db.GetSetting(KeptKey(path))) == Body(packed)) return;
                Db.SetSetting(KeptKey(path), packed);
                // Version rises, but Changed is not raised for a keep.
                lock (Gate) { _version++; }
            }
            catch (Exception ex)
            {
                // Failures are noted and swallowed, so callers never see an exception from Keep.
                Fault.Note("SheetStore.Keep — the rows were not kept with the project", ex);
            }
        }

        /// <summary>A packed read without its first line.</summary>
        public static string Body(string packed)
        {
            if (string.IsNullOrEmpty(packed)) return "";
            int nl = packed.IndexOf('\n');
            // Text with no line break gives an empty body.
            return nl >= 0 ? packed.Substring(nl + 1) : "";
        }

        /// <summary>What was kept with the project for a sheet. Null when there was none.</summary>
        public static SheetResult Kept(string path, out DateTime asOf)
        {
            asOf = default(DateTime);
            // Any failure reading the setting or unpacking it is treated as nothing kept.
            try { return Unpack(path, Db.GetSetting(KeptKey(path)), out asOf); }
            catch { return null; }
        }
    }

    public sealed class WhyShot
    {
        public PaperPicture Pic;
        public string Label = "";
    }

    /// <summary>One plan the dialog can show.</summary>
    public sealed class WhyPlan
    {
        public int Index;
        public LayPt FocusMm;
        public double FocusWmm;
        public double FocusHmm;
        public bool HasFocus;
        public double TurnDeg;
        /// <summary>
        /// Readonly, so the list is filled in place and is never replaced.
        /// </summary>
        public readonly List<WhyShot> Shots = new List<WhyShot>();
        public int Count = 1;
        public string Caption = "";
        public string Through = "";
    }

    public sealed class WhyInput
    {
        public SheetRead Read;
        public SheetRow Row;
        public PaperIndex ModelIndex;
        public PaperCache Cache;
        public PaperLimits Limits;
        public double UnitsPerMm = 3.7795275590551185;
        public double W = 196;
        public double H = 96;
    }
}
