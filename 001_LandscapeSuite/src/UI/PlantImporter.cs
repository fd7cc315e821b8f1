/*
 * Reads an .xlsx workbook straight from its zip parts with LINQ to XML and files its rows into the
 * Softscape shelves of the library. Run walks the workbook's sheets in order and turns each one
 * into rows of column-indexed text through the shared string table. It maps row 1's heads to plant
 * fields, then updates or creates one plant per named row through Db. Pictures anchored on a sheet
 * are matched to rows by their 0-based anchor row and saved as photos. Every row or sheet passed
 * over adds a line to a flag list, which is written to a text report next to the workbook.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using LandscapeSuite.Core;
using LandscapeSuite.Data;

namespace LandscapeSuite.UI
{
    /// <summary>
    /// A planting list workbook (.xlsx) read into the library: every sheet a shelf of the
    /// Softscape library (by its name), row 1 its heads (a plant field's label or key), one
    /// plant a row by its botanical name. A plant the shelf holds is updated with the row's
    /// values, any other is added as a card; a picture anchored in a row becomes that plant's
    /// photo. A row that cannot be taken is flagged, and the flags are written to a report
    /// beside the workbook.
    /// </summary>
    internal static class PlantImporter
    {
        /// <summary>
        /// Tallies of one run. Sheets counts every sheet listed, skipped ones too; Plants counts
        /// rows with a botanical name; Flagged equals the report's line count; ReportPath stays
        /// null when nothing was flagged or the report could not be written.
        /// </summary>
        public sealed class Result
        {
            public int Plants, Sheets, Added, Updated, Photos, Flagged;
            public string ReportPath;
        }

        /// <summary>
        /// The Open XML namespaces the parts are read in: cells, the r:id and r:embed attributes,
        /// the .rels files, drawing anchors and the picture blips.
        /// </summary>
        static readonly XNamespace S = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        static readonly XNamespace R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        static readonly XNamespace P = "http://schemas.openxmlformats.org/package/2006/relationships";
        static readonly XNamespace Xdr = "http://schemas.openxmlformats.org/drawingml/2006/spreadsheetDrawing";
        static readonly XNamespace A = "http://schemas.openxmlformats.org/drawingml/2006/main";

        /// <summary>
        /// Db's categories and plants are read once, up front. plants also gains every card made
        /// during the run, so a second row with the same name on the same shelf updates the first
        /// rather than adding a twin.
        /// </summary>
        public static Result Run(string path, Action<string> log)
        {
            var res = new Result();
            var flags = new List<string>();
            Action<string> say = log ?? (m => { });
            var cats = Db.GetCategoriesFlat();
            var soft = Db.RootNamedIn(cats, Libraries.Title(Libraries.Soft));
            var plants = Db.GetAllBlocks();
            using (var zip = ZipFile.OpenRead(path))
            {
                var shared = SharedStrings(zip);
                foreach (var sheet in Sheets(zip))
                {
                    res.Sheets++;
                    // A shelf is a category whose name equals the sheet's, ignoring case, and
                    // which lies at or under the Softscape root; UnderRoot accepts any category
                    // when that root is missing.
                    var shelf = cats.FirstOrDefault(c => string.Equals(c.Name, sheet.Name, StringComparison.OrdinalIgnoreCase) && UnderRoot(cats, c, soft));
                    var rows = Rows(zip, sheet.Path, shared);
                    // A sheet with no rows at all is passed over without a flag; the count in the
                    // next flag leaves out row 1, the heads.
                    if (rows.Count == 0) continue;
                    if (shelf == null) { flags.Add(sheet.Name + ": no Softscape shelf of that name · its " + (rows.Count - 1) + " rows were not taken"); continue; }
                    var heads = rows[0];
                    var keyOf = new Dictionary<int, string>();
                    int nameCol = -1;
                    foreach (var kv in heads)
                    {
                        string h = (kv.Value ?? "").Trim();
                        // A head matches a field by label or key, ignoring case and outer spaces;
                        // unmatched columns are ignored. If two columns name the botanical name,
                        // the later one wins.
                        var f = PlantFields.All.FirstOrDefault(x => string.Equals(x.Label, h, StringComparison.OrdinalIgnoreCase) || string.Equals(x.Key, h, StringComparison.OrdinalIgnoreCase));
                        if (f != null) keyOf[kv.Key] = f.Key;
                        if (f != null && f.Key == "botanical_name") nameCol = kv.Key;
                    }
                    if (nameCol < 0) { flags.Add(sheet.Name + ": no Botanical name column · nothing taken"); continue; }
                    var pics = Pictures(zip, sheet.Path);
                    say("import › " + sheet.Name + ": " + (rows.Count - 1) + " rows.");
                    for (int r = 1; r < rows.Count; r++)
                    {
                        // r is both the index into rows and the anchor row of the same sheet row,
                        // which is r + 1 in the sheet's own numbering, as the flags print it.
                        string name; rows[r].TryGetValue(nameCol, out name);
                        name = (name ?? "").Trim();
                        // A row with no name is flagged only when it holds some other text, so
                        // blank filler rows pass silently.
                        if (name.Length == 0) { if (rows[r].Values.Any(v => !string.IsNullOrWhiteSpace(v))) flags.Add(sheet.Name + " row " + (r + 1) + ": no botanical name"); continue; }
                        var props = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        foreach (var kv in rows[r])
                        {
                            string key;
                            if (!keyOf.TryGetValue(kv.Key, out key) || string.IsNullOrWhiteSpace(kv.Value)) continue;
                            string v = kv.Value.Trim();
                            // Size fields must parse as invariant numbers: "1.5" is kept, while
                            // "1,5" or "1.5 m" is flagged and dropped, and the rest of the row is
                            // still taken.
                            if (PlantUnits.IsSize(key) && !double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out _))
                            { flags.Add(sheet.Name + " row " + (r + 1) + ": " + name + " · " + key + " \"" + v + "\" is not a number, left out"); continue; }
                            props[key] = v;
                        }
                        res.Plants++;
                        // A plant matches by shelf and name, ignoring case; the same name on
                        // another shelf is a different plant.
                        var have = plants.FirstOrDefault(b => b.CategoryId == shelf.Id && string.Equals(b.Name, name, StringComparison.OrdinalIgnoreCase));
                        string id;
                        if (have != null)
                        {
                            // Only the row's non-blank mapped cells overwrite; every other stored
                            // value of the plant stays as it was.
                            var now = Db.GetBlockProps(have.Id) ?? new Dictionary<string, string>();
                            foreach (var kv in props) now[kv.Key] = kv.Value;
                            Db.SetBlockProps(have.Id, now);
                            id = have.Id; res.Updated++;
                        }
                        else
                        {
                            id = Db.CreateDataCard(shelf.Id, name, "", "", null, props);
                            plants.Add(new BlockDef { Id = id, CategoryId = shelf.Id, Name = name });
                            res.Added++;
                        }
                        byte[] pic;
                        string ext;
                        // A photo is counted only when the row has a picture, its bytes pass
                        // TakePhoto and SavePhoto writes it; a failure here is noted, not flagged.
                        if (pics.TryGetValue(r, out pic) && TakePhoto(pic, out ext) && SavePhoto(id, name, pic, ext, soft)) res.Photos++;
                    }
                }
            }
            res.Flagged = flags.Count;
            if (flags.Count > 0)
            {
                try
                {
                    // The report sits beside the workbook: "List.xlsx" gives "List — import
                    // report.txt", with one flag per line under a heading that gives the file name
                    // and time.
                    res.ReportPath = Path.Combine(Path.GetDirectoryName(path) ?? "", Path.GetFileNameWithoutExtension(path) + " — import report.txt");
                    File.WriteAllText(res.ReportPath, "Planting list import · " + Path.GetFileName(path) + " · " + DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)
                        + Environment.NewLine + Environment.NewLine + string.Join(Environment.NewLine, flags.ToArray()) + Environment.NewLine, Encoding.UTF8);
                }
                catch (Exception ex) { Fault.Note("PlantImporter — the report was not written", ex); res.ReportPath = null; }
            }
            return res;
        }

        private sealed class SheetRef { public string Name, Path; }

        /// <summary>
        /// An entry read as XML, or null when the zip has no such part.
        /// </summary>
        static XDocument Xml(ZipArchive zip, string entry)
        {
            var e = zip.GetEntry(entry);
            if (e == null) return null;
            using (var s = e.Open()) return XDocument.Load(s);
        }

        static List<string> SharedStrings(ZipArchive zip)
        {
            var list = new List<string>();
            var doc = Xml(zip, "xl/sharedStrings.xml");
            if (doc == null) return list;
            // Each si is one shared string; its t runs are joined so rich text reads as plain
            // text. A cell's t="s" value is an index into this list.
            foreach (var si in doc.Root.Elements(S + "si"))
                list.Add(string.Concat(si.Descendants(S + "t").Select(t => t.Value)));
            return list;
        }

        static List<SheetRef> Sheets(ZipArchive zip)
        {
            var wb = Xml(zip, "xl/workbook.xml");
            var rels = Xml(zip, "xl/_rels/workbook.xml.rels");
            // Relationship Id to target, so each sheet's r:id can be turned into its part's path;
            // a sheet without a known target is left out.
            var target = rels == null ? new Dictionary<string, string>()
                : rels.Root.Elements(P + "Relationship").ToDictionary(x => (string)x.Attribute("Id"), x => (string)x.Attribute("Target"));
            var list = new List<SheetRef>();
            if (wb == null) return list;
            foreach (var s in wb.Root.Descendants(S + "sheet"))
            {
                string rid = (string)s.Attribute(R + "id"), t;
                if (rid == null || !target.TryGetValue(rid, out t)) continue;
                list.Add(new SheetRef { Name = (string)s.Attribute("name") ?? "", Path = Join("xl", t) });
            }
            return list;
        }

        // A target relative to its part's folder ("worksheets/sheet1.xml", "../media/image1.png") as a zip entry.
        static string Join(string folder, string target)
        {
            // An absolute target is rooted at the zip's top. Otherwise each ".." drops a folder:
            // "xl/drawings" with "../media/image1.png" gives "xl/media/image1.png".
            if (target.StartsWith("/")) return target.TrimStart('/');
            var parts = new List<string>(folder.Split('/'));
            foreach (var p in target.Split('/'))
            {
                if (p == "..") { if (parts.Count > 0) parts.RemoveAt(parts.Count - 1); }
                else if (p != ".") parts.Add(p);
            }
            return string.Join("/", parts.ToArray());
        }

        // Every row, by its 0-based index, as column index → text.
        static List<Dictionary<int, string>> Rows(ZipArchive zip, string sheetPath, List<string> shared)
        {
            var rows = new List<Dictionary<int, string>>();
            var doc = Xml(zip, sheetPath);
            if (doc == null) return rows;
            foreach (var row in doc.Root.Descendants(S + "row"))
            {
                // The r attribute is 1-based. Empty rows are padded in so that a row's index stays
                // r - 1 even when the sheet skips rows; without r, the row follows the last one.
                int at = (int?)row.Attribute("r") ?? rows.Count + 1;
                while (rows.Count < at) rows.Add(new Dictionary<int, string>());
                var cells = rows[at - 1];
                int next = 0;
                foreach (var c in row.Elements(S + "c"))
                {
                    string rf = (string)c.Attribute("r");
                    // A cell without a reference sits right after the previous cell of its row.
                    int col = rf == null ? next : Col(rf);
                    next = col + 1;
                    string type = (string)c.Attribute("t");
                    string v = (string)c.Element(S + "v");
                    // Shared strings resolve through the table, and an out-of-range index reads as
                    // empty. Inline strings join their t runs. Numbers and other types keep their
                    // stored text as is, so 1.5 reads "1.5".
                    if (type == "s") { int i; v = int.TryParse(v, out i) && i >= 0 && i < shared.Count ? shared[i] : ""; }
                    else if (type == "inlineStr") v = string.Concat(c.Descendants(S + "t").Select(t => t.Value));
                    cells[col] = v ?? "";
                }
            }
            return rows;
        }

        static int Col(string cellRef)
        {
            int n = 0;
            // Column letters read as base 26 with A as 1, stopping at the first non-capital: "C12"
            // gives 3 - 1 = 2, and "AB5" gives 1 × 26 + 2 - 1 = 27.
            foreach (char ch in cellRef) { if (ch < 'A' || ch > 'Z') break; n = n * 26 + (ch - 'A' + 1); }
            return n - 1;
        }

        // The pictures anchored on the sheet, by the 0-based row their top-left sits in.
        static Dictionary<int, byte[]> Pictures(ZipArchive zip, string sheetPath)
        {
            var found = new Dictionary<int, byte[]>();
            // A sheet's drawings are found through its own .rels part, and each drawing's pictures
            // through the drawing's .rels, with targets resolved against the part's folder.
            string dir = sheetPath.Substring(0, sheetPath.LastIndexOf('/'));
            var srels = Xml(zip, dir + "/_rels/" + Path.GetFileName(sheetPath) + ".rels");
            if (srels == null) return found;
            foreach (var rel in srels.Root.Elements(P + "Relationship").Where(x => ((string)x.Attribute("Type") ?? "").EndsWith("/drawing")))
            {
                string drawing = Join(dir, (string)rel.Attribute("Target"));
                var d = Xml(zip, drawing);
                string ddir = drawing.Substring(0, drawing.LastIndexOf('/'));
                var drels = Xml(zip, ddir + "/_rels/" + Path.GetFileName(drawing) + ".rels");
                if (d == null || drels == null) continue;
                var media = drels.Root.Elements(P + "Relationship").ToDictionary(x => (string)x.Attribute("Id"), x => Join(ddir, (string)x.Attribute("Target")));
                // Only one- and two-cell anchors are read. The row comes from the anchor's from
                // corner, and the first picture found for a row is the one kept.
                foreach (var anchor in d.Root.Elements().Where(e => e.Name == Xdr + "twoCellAnchor" || e.Name == Xdr + "oneCellAnchor"))
                {
                    var from = anchor.Element(Xdr + "from");
                    var blip = anchor.Descendants(A + "blip").FirstOrDefault();
                    if (from == null || blip == null) continue;
                    int row; string m;
                    if (!int.TryParse((string)from.Element(Xdr + "row"), out row) || found.ContainsKey(row)) continue;
                    if (!media.TryGetValue((string)blip.Attribute(R + "embed") ?? "", out m)) continue;
                    var e = zip.GetEntry(m);
                    if (e == null) continue;
                    using (var s = e.Open())
                    using (var ms = new MemoryStream()) { s.CopyTo(ms); found[row] = ms.ToArray(); }
                }
            }
            return found;
        }

        // Whether the bytes are a picture the card can show, and its extension.
        static bool TakePhoto(byte[] b, out string ext)
        {
            ext = null;
            // The first two bytes decide the format, going by the signatures these four formats
            // begin with; anything else is not taken as a photo.
            if (b == null || b.Length < 4) return false;
            if (b[0] == 0x89 && b[1] == 0x50) ext = ".png";
            else if (b[0] == 0xFF && b[1] == 0xD8) ext = ".jpg";
            else if (b[0] == 0x47 && b[1] == 0x49) ext = ".gif";
            else if (b[0] == 0x42 && b[1] == 0x4D) ext = ".bmp";
            return ext != null;
        }

        static bool SavePhoto(string id, string name, byte[] bytes, string ext, Category soft)
        {
            try
            {
                string dir = LibraryHome.PhotoDir(soft != null ? soft.Name : Libraries.Title(Libraries.Soft), Path.Combine(Db.LibraryRoot, "Photos"));
                Directory.CreateDirectory(dir);
                string stem = BlockHarvester.Sanitize(name);
                string dest = Path.Combine(dir, stem + ext);
                // An existing file is never overwritten: a second "Acer palmatum.png" is written
                // as "Acer palmatum (2).png", then (3) and so on.
                for (int n = 2; File.Exists(dest); n++) dest = Path.Combine(dir, stem + " (" + n + ")" + ext);
                File.WriteAllBytes(dest, bytes);
                var slots = Db.GetBlockPhotoSlots(id) ?? new Dictionary<int, string>();
                // The first photo fills slot 0; when that slot is taken, the new file is added
                // after the existing ones, at the slot count.
                if (!slots.ContainsKey(0)) { slots[0] = dest; Db.SetBlockPhotoSlots(id, slots); }
                else Db.AddBlockPhoto(id, dest, slots.Count);
                return true;
            }
            catch (Exception ex) { Fault.Note("PlantImporter — " + name + "'s photo", ex); return false; }
        }

        static bool UnderRoot(List<Category> cats, Category c, Category root)
        {
            // Walks c's parent chain up toward the root, and seen stops the walk if the parents
            // loop. c being the root itself counts as under it.
            if (root == null) return true;
            var seen = new HashSet<string>(StringComparer.Ordinal);
            while (c != null && seen.Add(c.Id ?? ""))
            {
                if (c.Id == root.Id) return true;
                c = cats.FirstOrDefault(x => x.Id == c.ParentId);
            }
            return false;
        }
    }
}
