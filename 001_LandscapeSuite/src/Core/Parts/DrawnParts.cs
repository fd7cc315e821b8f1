using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core.Parts
{
    /// <summary>
    /// A part drawn, or edited, in the block editor: its own runs of points in part-local millimetres,
    /// stored in the shared library. Also how one altered view is kept with a block.
    /// </summary>
    public static class DrawnParts
    {
        public const string PartExt = ".part";
        public const string ViewExt = ".view";

        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        // The parts live in the same place the furniture library does (Library/Blocks/Furniture/Parts), and
        // each one's views in a sub-folder named for its shelf — so the part stays with its block.
        public static string FurnitureRoot()
        {
            try
            {
                string root = null;
                // Any failure reading the library root counts as "no library", so every caller
                // gets null rather than an exception.
                try { root = Db.LibraryRoot; } catch { root = null; }
                // A relative root is refused, so parts are never written somewhere that depends on
                // the process's current folder.
                if (string.IsNullOrEmpty(root) || !Path.IsPathRooted(root)) return null;
                return Path.Combine(LibraryHome.In(root, LibraryHome.Kind.Blocks), "Furniture");
            }
            catch { return null; }
        }

        // The folder for THIS shelf's parts: a drawn part belongs to a different shelf from the one the bundled
        // parts ride (a plant's crown is not a backrest), so each shelf's drawn parts live apart — but the
        // blocks' altered views all ride together in one folder, same as the corrected blocks.
        public static string PartsDir(string shelf, string slot)
        {
            string root = FurnitureRoot(); if (root == null) return null;
            // The shelf folder takes the catalog's display name when the shelf is known and the
            // raw shelf id otherwise. Both folder names go through Clean, so they are always legal
            // file names.
            return Path.Combine(Path.Combine(Path.Combine(root, "Parts"), Clean(PartCatalog.Find(shelf) == null ? shelf : PartCatalog.Find(shelf).Name)), Clean(SlotName(shelf, slot)));
        }
        public static string ViewsDir()
        {
            string root = FurnitureRoot(); if (root == null) return null;
            return Path.Combine(root, "Views");
        }

        static string SlotName(string shelf, string slot)
        {
            var ps = PartCatalog.Find(shelf);
            var s = ps == null ? null : ps.Slot(slot);
            // An unknown shelf or slot falls back to the id as given, so the folder name is still
            // stable.
            return s == null ? slot : s.Name;
        }
        public static string Clean(string name)
        {
            var bad = Path.GetInvalidFileNameChars();
            var sb = new StringBuilder();
            string t = (name ?? "").Trim();
            // Each character that is illegal in a file name becomes a space. Runs of spaces then
            // collapse to one, and an empty result becomes "Part". For example, " Seat/Back "
            // gives "Seat Back".
            for (int i = 0; i < t.Length; i++) { char c = t[i]; sb.Append(bad.Contains(c) ? ' ' : c); }
            string s = sb.ToString().Trim(); for (; s.Contains("  "); s = s.Replace("  ", " "));
            return s.Length > 0 ? s : "Part";
        }

        // ---------- the part, as text: plain runs of points ----------

        public static string Write(DrawnPart p)
        {
            var sb = new StringBuilder();
            // One key=value per line. Read splits at the first '=', so a value may hold '=' but a
            // line break would split the record.
            sb.Append("name="); sb.Append(p.Name); sb.Append('\n');
            sb.Append("shelf="); sb.Append(p.Shelf); sb.Append('\n');
            sb.Append("slot="); sb.Append(p.Slot); sb.Append('\n');
            sb.Append("mat="); sb.Append(p.Mat); sb.Append('\n');
            sb.Append("stretch="); sb.Append(p.Stretch); sb.Append('\n');
            // The size line appears only when a key is set. A part read back without it keeps its
            // default SizeKey.
            if (!string.IsNullOrEmpty(p.SizeKey)) { sb.Append("size="); sb.Append(p.SizeKey); sb.Append('\n'); }
            foreach (KeyValuePair<string, List<List<ShapePt>>> kv in p.Views)
                foreach (var run in kv.Value)
                {
                    // Each run is its own line, with the view name after "run.". A view with
                    // several runs therefore writes several lines under the same key.
                    sb.Append("run."); sb.Append(kv.Key); sb.Append('=');
                    // Coordinates are rounded to 3 decimals, so 12.34567 is written as "12.346". A
                    // bulge is written only when it is not zero, so straight runs stay two numbers
                    // per point.
                    sb.Append(string.Join(" ", run.Select(q => F(q.X) + "," + F(q.Y) + (Math.Abs(q.B) > 1e-9 ? "," + q.B.ToString("0.######", Inv) : "")).ToArray())); sb.Append('\n');
                }
            return sb.ToString();
        }

        public static DrawnPart Read(string text, string id)
        {
            var p = new DrawnPart { Id = id ?? "" };
            foreach (string raw in (text ?? "").Replace("\r", "").Split('\n'))
            {
                // A line with no '=' or with nothing before it is skipped, not treated as an
                // error.
                int eq = raw.IndexOf('='); if (eq <= 0) continue;
                string k = raw.Substring(0, eq).Trim(), v = raw.Substring(eq + 1).Trim();
                if (k == "name") p.Name = v;
                else if (k == "shelf") p.Shelf = v;
                else if (k == "slot") p.Slot = v;
                else if (k == "mat") p.Mat = v;
                else if (k == "stretch") p.Stretch = (v == "none" || v == "along" || v == "up") ? v : "both";
                else if (k == "size") p.SizeKey = v;
                else if (k.StartsWith("run.", StringComparison.Ordinal))
                {
                    var run = new List<ShapePt>();
                    foreach (string pt in v.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        string[] xy = pt.Split(',');
                        double x, y, b = 0;
                        // A malformed point is dropped on its own and the rest of the run
                        // survives. A third field that does not parse leaves the bulge at 0.
                        if (xy.Length >= 2 && double.TryParse(xy[0], NumberStyles.Float, Inv, out x) && double.TryParse(xy[1], NumberStyles.Float, Inv, out y))
                        {
                            if (xy.Length >= 3) double.TryParse(xy[2], NumberStyles.Float, Inv, out b);
                            run.Add(new ShapePt(x, y, b));
                        }
                    }
                    // A run needs at least two points. A view whose runs are all shorter than that
                    // never appears in Views.
                    if (run.Count >= 2)
                    {
                        string view = k.Substring(4);
                        List<List<ShapePt>> lst;
                        if (!p.Views.TryGetValue(view, out lst)) p.Views[view] = lst = new List<List<ShapePt>>();
                        lst.Add(run);
                    }
                }
            }
            return p;
        }
        static string F(double v) { return Math.Round(v, 3).ToString("0.###", Inv); }

        // ---------- the drawn parts the SUITE holds, for one shelf ----------

        static readonly System.Collections.Generic.Dictionary<string, KeyValuePair<DateTime, List<DrawnPart>>> _cache = new System.Collections.Generic.Dictionary<string, KeyValuePair<DateTime, List<DrawnPart>>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The cache is keyed by folder and stays valid while the folder's last-write time is
        /// unchanged. SavePart drops the entry itself.
        /// </summary>
        public static List<DrawnPart> On(string shelf, string slot)
        {
            string dir = PartsDir(shelf, slot); if (dir == null || !Directory.Exists(dir)) return new List<DrawnPart>();
            DateTime stamp;
            try { stamp = Directory.GetLastWriteTimeUtc(dir); } catch { return new List<DrawnPart>(); }
            KeyValuePair<DateTime, List<DrawnPart>> cached;
            if (_cache.TryGetValue(dir, out cached) && cached.Key == stamp) return cached.Value;
            var found = new List<DrawnPart>();
            // Files are read in case-insensitive name order, so the list order is stable from one
            // call to the next.
            foreach (string f in Directory.GetFiles(dir, "*" + PartExt).OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
                try { var p = Read(File.ReadAllText(f), Path.GetFileNameWithoutExtension(f)); if (p.Views.Count > 0) { if (string.IsNullOrEmpty(p.Name)) p.Name = p.Id; p.Shelf = shelf; p.Slot = slot; found.Add(p); } }
                catch (Exception ex) { Fault.Note("DrawnParts.On — a drawn part was not read (" + Path.GetFileName(f) + ")", ex); }
            // Callers receive the cached list instance itself, shared until the folder changes.
            _cache[dir] = new KeyValuePair<DateTime, List<DrawnPart>>(stamp, found);
            return found;
        }

        // The drawn parts, as kinds the lists and the stage can offer — picked and swapped exactly like a bundled
        // one: its Id is "drawn:<file>" (the one place that knows a kind is drawn), and its Drawn names the file.
        public static IEnumerable<PartKind> KindsFor(string shelf, string slot)
        {
            foreach (var p in On(shelf, slot))
                yield return new PartKind { Id = "drawn:" + p.Id, Name = p.Name + " (Drawn by You)", Form = PartForm.Item, Mat = p.Mat, Drawn = p.Id };
        }
        public static DrawnPart Find(string shelf, string slot, string id)
        {
            return On(shelf, slot).FirstOrDefault(p => string.Equals(p.Id, id, StringComparison.OrdinalIgnoreCase));
        }

        public static string SavePart(DrawnPart p, out string why)
        {
            why = "";
            string dir = PartsDir(p.Shelf, p.Slot); if (dir == null) { why = "No library folder is set, so a drawn part has nowhere to live."; return null; }
            try
            {
                System.IO.Directory.CreateDirectory(dir);
                // A part that already has an Id overwrites its own file. A new part is named from
                // its cleaned Name.
                string id = string.IsNullOrEmpty(p.Id) ? Clean(p.Name) : p.Id;
                File.WriteAllText(Path.Combine(dir, id + PartExt), Write(p), System.Text.Encoding.UTF8);
                // The cache entry is removed so the next On call rereads the folder.
                _cache.Remove(dir);
                return id;
            }
            catch (Exception ex) { why = "The part was not saved: " + ex.Message; return null; }
        }

        // A name that is not taken by a file already — a new drawing never quietly overwrites another.
        public static string FreeName(string shelf, string slot, string name)
        {
            string dir = PartsDir(shelf, slot), clean = Clean(name); if (dir == null) return clean;
            string n = clean; int i = 2;
            while (File.Exists(Path.Combine(dir, n + PartExt)) || File.Exists(Path.Combine(dir, n + ".dwg"))) n = clean + " " + (i++).ToString(Inv);
            return n;
        }

        // ---------- the altered views, kept with the block, keyed on its size ----------

        /// <summary>The key a view is kept under.</summary>
        public static string SizeKeyOf(ShapeSpec spec, double h, double sh)
        {
            // Both heights are rounded to whole units before hashing, so 899.6 and 900.4 share one
            // key.
            return FurnitureShapes.Hash8(FurnitureShapes.GeometryKey(spec) + "|H=" + Math.Round(h).ToString(Inv) + "|SH=" + Math.Round(sh).ToString(Inv));
        }
        public static string ViewFileId(string sizeId, string view) { return Clean((sizeId ?? "size") + "-" + view); }

        public static DrawnPart ReadView(string fileId)
        {
            string dir = ViewsDir(); if (dir == null || string.IsNullOrEmpty(fileId)) return null;
            string path = Path.Combine(dir, fileId + ViewExt);
            try { return File.Exists(path) ? Read(File.ReadAllText(path), fileId) : null; }
            catch (Exception ex) { Fault.Note("DrawnParts.ReadView", ex); return null; }
        }
        public static string SaveView(DrawnPart p, string fileId, out string why)
        {
            why = "";
            string dir = ViewsDir(); if (dir == null) { why = "No library folder is set, so a kept view has nowhere to live."; return null; }
            try { System.IO.Directory.CreateDirectory(dir); File.WriteAllText(Path.Combine(dir, fileId + ViewExt), Write(p), System.Text.Encoding.UTF8); return fileId; }
            catch (Exception ex) { why = "The view was not kept: " + ex.Message; return null; }
        }

        /// <summary>True when a kept view belongs to this block but not to its size, so it is not applied.</summary>
        public static bool NotAsItsSize(OwnView v, ShapeSpec spec, double h, double sh)
        {
            // A view with no key is never rejected here, so it applies at every size.
            return v != null && !string.IsNullOrEmpty(v.Key) && spec != null && v.Key != SizeKeyOf(spec, h, sh);
        }

        // ---------- a drawing point, turned about an origin and offset from a base point, as one part point ----------
        // (A part's plan is in millimetres about its own base point, not about the block's model origin.)
        public static ShapePt FromUcs(double wx, double wy, double ox, double oy, double angDeg, double bux, double buy, double mmPer, double bulge = 0)
        {
            // The point is turned by minus the angle into the origin's frame. With an angle of 90,
            // the offset (0,1) becomes (1,0).
            double a = angDeg * Math.PI / 180, c = Math.Cos(a), s = Math.Sin(a);
            double dx = wx - ox, dy = wy - oy;
            double lx = dx * c + dy * s, ly = -dx * s + dy * c;
            // The base point is subtracted in drawing units before scaling, so the result is
            // millimetres about the part's own base point.
            return new ShapePt((lx - bux) * mmPer, (ly - buy) * mmPer, bulge);
        }

        // ---------- one part's drawing, fitted to a block's size ----------

        public static List<List<ShapePt>> Fit(DrawnPart p, string view, double a0, double b0, double a1, double b1)
        {
            var runs = new List<List<ShapePt>>();
            double x0, y0, x1, y1;
            if (p == null || !p.Box(view, out x0, out y0, out x1, out y1)) return runs;
            // The floor of 1e-6 keeps a flat box (zero width or height) from dividing by zero.
            double w = Math.Max(1e-6, x1 - x0), h = Math.Max(1e-6, y1 - y0);
            bool along = p.Stretch == "along" || p.Stretch == "both";
            bool up = p.Stretch == "up" || p.Stretch == "both";
            double sx = along ? (a1 - a0) / w : 1, sy = up ? (b1 - b0) / h : 1;
            // When not stretched along, the drawing keeps its own width and is centred in the
            // span. For example, a0=0, a1=1000 and w=400 give ox=300. Vertically it always sits on
            // b0.
            double ox = along ? a0 : (a0 + a1) / 2 - w / 2, oy = b0;
            foreach (var run in p.Views[view])
                runs.Add(run.Select(q => new ShapePt(ox + (q.X - x0) * sx, oy + (q.Y - y0) * sy, Math.Abs(sx - sy) < 1e-9 ? q.B : 0)).ToList());
            return runs;
        }
    }
}
