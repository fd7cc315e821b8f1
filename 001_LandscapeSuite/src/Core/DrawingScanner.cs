/*
 * Keeps a per-drawing store of item counts and tag facts for the project's register, and adds them
 * up into project totals. A closed drawing is read from disk through ScanFile and Scan, turned
 * into stored rows by ToSnapshotRows and ToStyleRows, and saved with a stamp of its last write
 * time and size. JudgedNow compares that stamp with the file on disk, so RescanProject reads again
 * only the drawings that changed, unless asked to read all of them. ProjectTotals runs that rescan
 * first, then counts open drawings live and rebuilds the rest from stored rows through
 * FromSnapshotRows before merging. SnapshotOpenDoc and AcknowledgeOwnWrite refresh one drawing's
 * stored rows at a save or after the suite's own write.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using LandscapeSuite.Data;
using LandscapeSuite.Drawing;
using DrawingApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// The project's register counted drawing by drawing: each registered drawing read (closed
    /// ones from disk, the open one at its save), its rows stored with the file's stamp, and read
    /// again only when the file on disk is not the one stored. The project's totals are the
    /// stored rows of every drawing, the open ones counted as they stand.
    /// </summary>
    public static class DrawingScanner
    {
        /// <summary>
        /// Invariant culture keeps stamps and stored numbers spelled the same on every machine, so
        /// the string comparisons in JudgedNow hold.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>Why the last scan's tag facts came out short; null when they did not.</summary>
        public static string LastStyleTrouble { get; private set; }

        /// <summary>The drawings whose counts were last taken at their save.</summary>
        public static List<string> LastReadFromSave { get; private set; } = new List<string>();

        /// <summary>What a rescan did.</summary>
        public sealed class RescanResult
        {
            /// <summary>
            /// Tallies kept by RescanProject, one bucket per registered drawing it passed over or
            /// read.
            /// </summary>
            public int Scanned, UpToDate, Open, Missing, Failed;
            public List<string> Notes = new List<string>();

            /// <summary>
            /// Only non-zero buckets are listed after the read count; for example Scanned=1,
            /// UpToDate=2 gives "1 drawing read · 2 unchanged".
            /// </summary>
            public string Summary()
            {
                var p = new List<string>();
                p.Add(Scanned + (Scanned == 1 ? " drawing read" : " drawings read"));
                if (UpToDate > 0) p.Add(UpToDate + " unchanged");
                if (Open > 0) p.Add(Open + " open, counted live");
                if (Missing > 0) p.Add(Missing + " missing from disk");
                if (Failed > 0) p.Add(Failed + " could not be read");
                return string.Join(" · ", p);
            }
        }

        /// <summary>
        /// Normalises a path for the case-insensitive sets below; where GetFullPath throws, the raw
        /// path (or "" for null) is used instead.
        /// </summary>
        static string Full(string path)
        {
            try { return Path.GetFullPath(path); } catch { return path ?? ""; }
        }

        /// <summary>Every open drawing's full path.</summary>
        public static HashSet<string> OpenDocPaths()
        {
            // Case-insensitive, so two spellings of one path that differ only in letter case match
            // the same open drawing.
            var open = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Document d in DrawingApp.DocumentManager)
            {
                string saved;
                // A document with no saved path gives nothing to match a registered file against,
                // so it is left out of the set.
                try { saved = DrawingPath.Saved(d.Name); } catch { saved = null; }
                if (!string.IsNullOrEmpty(saved)) open.Add(Full(saved));
            }
            return open;
        }

        /// <summary>The path as the project's register spells it; null where the register does not
        /// list the file.</summary>
        public static string ListedSpelling(string path)
        {
            // Returns the register's own spelling so that stored rows are keyed by the same string
            // the register lists, not by the caller's spelling.
            if (string.IsNullOrEmpty(path)) return null;
            string pid = Db.CurrentProjectId();
            if (string.IsNullOrEmpty(pid)) return null;
            foreach (var d in Db.GetProjectDrawings(pid) ?? new List<ProjectDrawing>())
                if (d != null && DrawingPath.Same(d.Path, path)) return d.Path;
            return null;
        }

        /// <summary>
        /// The file's last write time in UTC ticks, written as an invariant string, is what a
        /// stored scan's Mtime is compared against.
        /// </summary>
        static string Stamp(FileInfo fi) { return fi.LastWriteTimeUtc.Ticks.ToString(Inv); }

        /// <summary>
        /// The first stored scan that DrawingPath.Same matches is returned.
        /// </summary>
        static DrawingScanInfo StoredScan(string path)
        {
            foreach (var s in Db.GetDrawingScans() ?? new List<DrawingScanInfo>())
                if (s != null && DrawingPath.Same(s.Path, path)) return s;
            return null;
        }

        /// <summary>Whether the counts stored for a drawing are of the file on disk now.</summary>
        public static bool JudgedNow(string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return false;
            var s = StoredScan(path);
            // A stored scan that failed never counts as current, so a drawing that could not be
            // read is tried again on the next rescan.
            if (s == null || !s.Ok) return false;
            var fi = new FileInfo(path);
            // Both the write time and the byte size must match; a change that leaves one of them
            // equal is still caught by the other.
            return s.Mtime == Stamp(fi) && s.Size == fi.Length;
        }

        #region Reading a drawing

        // A drawing's model space counted, with each row's handles and its tag facts.
        static List<CountRow> Scan(Database db, List<BlockDef> blocks, List<Category> cats,
            Dictionary<string, List<string>> handles, Dictionary<string, Dictionary<string, int>> styles)
        {
            // The tally is bound to the drawing's own job-per-unit setting, so measured quantities
            // follow that drawing's units.
            var tally = new LiveTally();
            tally.Bind(blocks, cats, CountEngine.JobPerUnitOf(db));
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                foreach (ObjectId id in ms)
                {
                    // A cheap check on the id skips objects before they are opened, which keeps
                    // large model spaces fast to count.
                    if (!CountEngine.MayBeOurs(id)) continue;
                    DBObject o;
                    // An object that cannot be opened, or whose tally throws, is skipped so that
                    // one bad entity does not stop the whole count.
                    try { o = tr.GetObject(id, OpenMode.ForRead); } catch { continue; }
                    try { tally.Apply(o, tr); } catch { }
                }
                // Tag facts are read in the same transaction, before the commit, so they describe
                // the same state of the drawing as the counts.
                if (styles != null) TagFacts(db, tr, styles);
                tr.Commit();
            }
            // HandleKeys gives pairs of a handle and its tally key; the handles are grouped under
            // the row key that ToSnapshotRows looks them up by.
            if (handles != null)
                foreach (var hk in tally.HandleKeys())
                {
                    // This key must equal what CountEngine.RowKeyOf makes for the same row, or the
                    // row's handles are stored as empty.
                    string k = RowKeyOfTallyKey(hk[1]);
                    List<string> l;
                    if (!handles.TryGetValue(k, out l)) handles[k] = l = new List<string>();
                    l.Add(hk[0]);
                }
            return tally.Rows();
        }

        // A tally key (name or id, its variant, its part) as the row key its row is known by.
        static string RowKeyOfTallyKey(string key)
        {
            // The part is dropped first, then only the head before the first separator is mapped
            // to its stored-name key; the tail keeps its separator and is kept unchanged.
            string k = StripMeasure.KeyWithoutPart(key ?? "");
            int sep = k.IndexOf(CountEngine.Sep);
            string head = sep < 0 ? k : k.Substring(0, sep), tail = sep < 0 ? "" : k.Substring(sep);
            return CountEngine.KeyForStoredName(head) + tail;
        }

        // The drawing's tags against what they tag: coverage and suspects per item.
        static void TagFacts(Database db, Transaction tr, Dictionary<string, Dictionary<string, int>> styles)
        {
            // On failure, any facts already added stay in the dictionary and LastStyleTrouble says
            // why, while the counts themselves still stand.
            try
            {
                var sus = new List<CalloutPlacer.SuspectTag>();
                // The key selector hands each key through unchanged, so coverage is filed under
                // the keys CoverageIn already uses.
                var cover = CalloutPlacer.CoverageIn(db, tr, (e, key) => key, sus);
                foreach (var kv in cover)
                {
                    var c = kv.Value;
                    // Nine coverage counts are filed per item under one kind; counts of zero are
                    // dropped by Add.
                    Add(styles, kv.Key, CalloutPlacer.CoverKind, CalloutPlacer.CovDirect, c.Direct);
                    Add(styles, kv.Key, CalloutPlacer.CoverKind, CalloutPlacer.CovGroup, c.Group);
                    Add(styles, kv.Key, CalloutPlacer.CoverKind, CalloutPlacer.CovArea, c.Area);
                    Add(styles, kv.Key, CalloutPlacer.CoverKind, CalloutPlacer.CovMissed, c.Missed);
                    Add(styles, kv.Key, CalloutPlacer.CoverKind, CalloutPlacer.CovOverlay, c.Overlay);
                    Add(styles, kv.Key, CalloutPlacer.CoverKind, CalloutPlacer.CovFrozen, c.Frozen);
                    Add(styles, kv.Key, CalloutPlacer.CoverKind, CalloutPlacer.CovMissedBlock, c.MissedBlocks);
                    Add(styles, kv.Key, CalloutPlacer.CoverKind, CalloutPlacer.CovMissedArea, c.MissedAreas);
                    Add(styles, kv.Key, CalloutPlacer.CoverKind, CalloutPlacer.CovMissedRun, c.MissedRuns);
                }
                // A suspect is filed under the tag's id, else the id of what it sits on, else an
                // empty key, and each suspect adds one to its reason.
                foreach (var s in sus)
                    if (s != null) Add(styles, s.TagPid ?? s.OnPid ?? "", CalloutPlacer.SuspectKind, s.Why ?? "", 1);
                // The trouble note is static and is overwritten by each scan that reads tag facts,
                // so it reflects the last drawing read.
                LastStyleTrouble = null;
            }
            catch (Exception ex)
            {
                LastStyleTrouble = "a drawing's tags could not be read (" + CountEngine.Brief(ex) + ")";
                Fault.Note("DrawingScanner — the tag facts", ex);
            }
        }

        /// <summary>
        /// Facts are summed under the key kind + "|" + value; adding 2 to an existing count of 3
        /// gives 5.
        /// </summary>
        static void Add(Dictionary<string, Dictionary<string, int>> styles, string itemKey, string kind, string value, int n)
        {
            // Zero and negative counts are ignored, so an item gets a fact entry only when at
            // least one count is positive.
            if (n <= 0) return;
            Dictionary<string, int> d;
            if (!styles.TryGetValue(itemKey ?? "", out d)) styles[itemKey ?? ""] = d = new Dictionary<string, int>(StringComparer.Ordinal);
            string k = kind + "|" + value;
            int have; d.TryGetValue(k, out have); d[k] = have + n;
        }

        /// <summary>A closed drawing read from disk and counted; the rows' handles and the tag facts
        /// are filled where given.</summary>
        public static List<CountRow> ScanFile(string path, List<BlockDef> blocks, List<Category> cats,
            Dictionary<string, List<string>> handles, Dictionary<string, Dictionary<string, int>> styles)
        {
            // A database with no default drawing and no document, the usual AutoCAD way to read a
            // file that is not open in the editor.
            using (var db = new Database(false, true))
            {
                SafeRead.Read(db, path, FileShare.ReadWrite, true, "");
                // CloseInput(true) loads the whole file into memory and lets go of the file before
                // counting starts.
                db.CloseInput(true);
                return Scan(db, blocks, cats, handles, styles);
            }
        }

        #endregion

        #region Stored rows

        /// <summary>Count rows as one drawing's stored rows.</summary>
        public static List<DrawingCountRow> ToSnapshotRows(string path, List<CountRow> rows, Dictionary<string, List<string>> handles)
        {
            var list = new List<DrawingCountRow>();
            foreach (var r in rows ?? new List<CountRow>())
            {
                if (r == null) continue;
                // The item key is the name followed by the variant key; FromSnapshotRows turns the
                // variant key back into a variant.
                string vk = CountEngine.VariantKey(r.Variant);
                List<string> hs = null;
                // A row whose key has no handles is stored with an empty handle string.
                if (handles != null) handles.TryGetValue(CountEngine.RowKeyOf(r), out hs);
                // The strip length and lay are packed by StripMeasure.Write, and area in beds is
                // written round-trip only when positive; FromSnapshotRows reads both back.
                list.Add(new DrawingCountRow
                {
                    Path = path, ItemKey = (r.Name ?? "") + vk, ItemId = r.Id ?? "", Name = r.Name ?? "", VariantKey = vk,
                    Category = r.Category ?? "", Units = r.Units ?? "", Registered = r.Registered,
                    Qty = r.Qty, AreaM2 = r.AreaM2, LenM = r.LengthM,
                    Handles = hs == null ? "" : string.Join(" ", hs),
                    Pieces = r.Pieces, PiecesCut = r.PiecesCut, PiecesEst = r.PiecesEstimated,
                    PiecesColour = r.PiecesByColour ?? "", PiecesBy = r.PiecesBy ?? "", PlantBeds = r.PlantBeds ?? "",
                    Strip = StripMeasure.Write(r.StripLengthM, r.BandLay), InBeds = r.AreaInBedsM2 > 0 ? r.AreaInBedsM2.ToString("R", Inv) : "",
                    RunBill = r.RunBill ?? "", PiecesSize = r.PiecesBySize ?? "", Hosts = r.Hosts ?? "", FurnBill = r.FurnBill ?? ""
                });
            }
            return list;
        }

        /// <summary>The tag facts as one drawing's stored style rows.</summary>
        public static List<DrawingStyleRow> ToStyleRows(string path, Dictionary<string, Dictionary<string, int>> styles)
        {
            var list = new List<DrawingStyleRow>();
            if (styles == null) return list;
            foreach (var item in styles)
                foreach (var kv in item.Value)
                {
                    // The split is at the first bar only, so a value that holds bars keeps them:
                    // "K|V|W" gives kind "K" and value "V|W".
                    int bar = kv.Key.IndexOf('|');
                    list.Add(new DrawingStyleRow
                    {
                        Path = path, ItemKey = item.Key,
                        Kind = bar < 0 ? kv.Key : kv.Key.Substring(0, bar),
                        Value = bar < 0 ? "" : kv.Key.Substring(bar + 1), N = kv.Value
                    });
                }
            return list;
        }

        /// <summary>Stored rows (of one or many drawings) as count rows, filed against the library as
        /// it is now, the same item and variant added up.</summary>
        public static List<CountRow> FromSnapshotRows(List<DrawingCountRow> stored, List<BlockDef> blocks, List<Category> cats)
        {
            // Where the library holds duplicate ids or names, the first one wins.
            var byId = new Dictionary<string, BlockDef>(StringComparer.OrdinalIgnoreCase);
            var byName = new Dictionary<string, BlockDef>(StringComparer.OrdinalIgnoreCase);
            foreach (var b in blocks ?? new List<BlockDef>())
            {
                if (b == null) continue;
                if (!string.IsNullOrEmpty(b.Id) && !byId.ContainsKey(b.Id)) byId[b.Id] = b;
                if (!string.IsNullOrEmpty(b.Name) && !byName.ContainsKey(b.Name)) byName[b.Name] = b;
            }
            // Only one level of parent is kept, which is enough to build a shelf path from a
            // parent name and the item's own category name.
            var catName = new Dictionary<string, string>(StringComparer.Ordinal);
            var parent = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var c in cats ?? new List<Category>())
            {
                if (c == null || string.IsNullOrEmpty(c.Id)) continue;
                catName[c.Id] = c.Name ?? "";
                if (c.ParentId != null) parent[c.Id] = c.ParentId;
            }
            var rows = new List<CountRow>();
            foreach (var s in stored ?? new List<DrawingCountRow>())
            {
                if (s == null) continue;
                var r = new CountRow
                {
                    Name = s.Name, Qty = s.Qty, AreaM2 = s.AreaM2, IsArea = s.AreaM2 > 0, LengthM = s.LenM, IsLinear = s.LenM > 0,
                    Units = s.Units, Category = s.Category, Variant = CountEngine.VariantFromKey(s.VariantKey),
                    Pieces = s.Pieces, PiecesCut = s.PiecesCut, PiecesEstimated = s.PiecesEst,
                    PiecesByColour = s.PiecesColour ?? "", PiecesBy = s.PiecesBy ?? "", PlantBeds = s.PlantBeds ?? "",
                    RunBill = s.RunBill ?? "", PiecesBySize = s.PiecesSize ?? "", Hosts = s.Hosts ?? "", FurnBill = s.FurnBill ?? ""
                };
                // An empty variant key means no variant at all, replacing whatever VariantFromKey
                // returned for it.
                if (string.IsNullOrEmpty(s.VariantKey)) r.Variant = null;
                double strip; string lay;
                StripMeasure.Read(s.Strip, out strip, out lay);
                r.StripLengthM = strip; r.BandLay = lay ?? "";
                double inBeds;
                // An empty or unparseable InBeds leaves the area in beds at zero, matching how
                // ToSnapshotRows stores zero as "".
                if (double.TryParse(s.InBeds ?? "", NumberStyles.Float, Inv, out inBeds)) r.AreaInBedsM2 = inBeds;
                // The stored id is preferred as the lookup key, and the name is used where no id
                // was stored.
                BlockDef d = CountEngine.DefForKeyHead(!string.IsNullOrEmpty(s.ItemId) ? s.ItemId : s.Name, byId, byName);
                if (d != null)
                {
                    string own, top = "", pid;
                    catName.TryGetValue(d.CategoryId ?? "", out own);
                    if (parent.TryGetValue(d.CategoryId ?? "", out pid)) catName.TryGetValue(pid, out top);
                    // Current library data overrides the stored name, units and description, and
                    // the category depends on whether the item is on the project now.
                    bool on = CountEngineProject.OnProject(d.Id);
                    r.Id = d.Id; r.Name = d.Name; r.Units = d.Units ?? r.Units; r.Description = d.Description ?? "";
                    r.Registered = on;
                    r.Category = on ? CountEngine.ShelfPath(top, own) : "— not on the project's list —";
                }
                else { r.Id = s.ItemId; r.Registered = false; r.Category = "— unregistered —"; }
                rows.Add(r);
            }
            // Rows of the same item and variant from different drawings or stored lines are added
            // up into one row.
            return CountEngine.MergeCounts(new[] { rows });
        }

        #endregion

        #region Keeping the register current

        // Reads one closed drawing and stores what it holds.
        static void ReadAndStore(string path, List<BlockDef> blocks, List<Category> cats)
        {
            // Takes the stamp from the same file that is read, so the stored rows and stamp
            // describe one file.
            var fi = new FileInfo(path);
            var handles = new Dictionary<string, List<string>>();
            var styles = new Dictionary<string, Dictionary<string, int>>();
            var rows = ScanFile(path, blocks, cats, handles, styles);
            Db.SaveDrawingScan(path, Stamp(fi), fi.Length, ToSnapshotRows(path, rows, handles), ToStyleRows(path, styles));
        }

        /// <summary>Reads every registered drawing whose stored counts are not of the file on disk
        /// (all of them with rescanOlderRecords); open drawings are left to their live count.</summary>
        public static RescanResult RescanProject(string projectId, List<BlockDef> blocks, List<Category> cats, bool rescanOlderRecords)
        {
            var rr = new RescanResult();
            // Without a project there is nothing to scan, so an empty result is returned.
            if (string.IsNullOrEmpty(projectId)) return rr;
            var open = OpenDocPaths();
            foreach (var d in Db.GetProjectDrawings(projectId) ?? new List<ProjectDrawing>())
            {
                if (d == null || string.IsNullOrEmpty(d.Path)) continue;
                // Missing files and open drawings are tallied and skipped; an open drawing is
                // counted live by ProjectTotals instead.
                if (!File.Exists(d.Path)) { rr.Missing++; continue; }
                if (open.Contains(Full(d.Path))) { rr.Open++; continue; }
                var fi = new FileInfo(d.Path);
                var s = StoredScan(d.Path);
                if (s != null)
                {
                    // A note from OlderNote takes precedence; otherwise an earlier failure's note
                    // is repeated only while the file's write time is unchanged, since the same
                    // file would fail again.
                    string older = DrawingPath.OlderNote(fi.LastWriteTimeUtc.Ticks, s.Mtime);
                    if (older != null) rr.Notes.Add(Path.GetFileName(d.Path) + ": " + older);
                    else if (!s.Ok && !string.IsNullOrEmpty(s.Note) && s.Mtime == Stamp(fi))
                        rr.Notes.Add(Path.GetFileName(d.Path) + ": " + s.Note);
                }
                // With rescanOlderRecords every closed drawing is read again, even where its
                // stored counts are current.
                if (!rescanOlderRecords && JudgedNow(d.Path)) { rr.UpToDate++; continue; }
                // A failure is counted, noted and marked on the stored scan; the mark is guarded
                // so that a failing mark does not stop the loop over the other drawings.
                try { ReadAndStore(d.Path, blocks, cats); rr.Scanned++; }
                catch (Exception ex)
                {
                    rr.Failed++;
                    rr.Notes.Add(Path.GetFileName(d.Path) + " could not be read: " + CountEngine.Brief(ex));
                    try { Db.MarkDrawingScan(d.Path, CountEngine.Brief(ex)); } catch { }
                }
            }
            return rr;
        }

        /// <summary>The project's totals: every registered drawing's stored rows, the open ones counted
        /// as they stand; the register brought up to date first.</summary>
        public static List<CountRow> ProjectTotals(string projectId, List<BlockDef> blocks, List<Category> cats, out RescanResult rr, bool rescanOlderRecords)
        {
            // The result is assigned first because an out parameter must be set before the early
            // return below.
            rr = RescanProject(projectId, blocks, cats, rescanOlderRecords);
            var parts = new List<List<CountRow>>();
            if (string.IsNullOrEmpty(projectId)) return new List<CountRow>();
            // Open documents are keyed by their normalised saved path so that registered paths can
            // be matched to them.
            var openDocs = new Dictionary<string, Document>(StringComparer.OrdinalIgnoreCase);
            foreach (Document doc in DrawingApp.DocumentManager)
            {
                string saved = null;
                try { saved = DrawingPath.Saved(doc.Name); } catch { }
                if (!string.IsNullOrEmpty(saved)) openDocs[Full(saved)] = doc;
            }
            var stored = new List<DrawingCountRow>();
            foreach (var d in Db.GetProjectDrawings(projectId) ?? new List<ProjectDrawing>())
            {
                if (d == null || string.IsNullOrEmpty(d.Path)) continue;
                Document doc;
                // An open drawing is counted live under a read lock; the continue is reached only
                // on success, so a failed live count falls through to its stored rows.
                if (openDocs.TryGetValue(Full(d.Path), out doc))
                {
                    try
                    {
                        using (UndoGroup.ReadLock(doc))
                            parts.Add(CountEngine.ScanDatabase(doc.Database, blocks, cats));
                        continue;
                    }
                    catch (Exception ex) { rr.Notes.Add(Path.GetFileName(d.Path) + " (open) was not counted live: " + CountEngine.Brief(ex) + "; its stored counts stand"); }
                }
                // Stored rows of every drawing not counted live are gathered so they can be turned
                // into count rows in one call.
                stored.AddRange(Db.GetDrawingCounts(d.Path));
            }
            if (stored.Count > 0) parts.Add(FromSnapshotRows(stored, blocks, cats));
            // Live counts and stored rows are merged, so an item drawn in several drawings appears
            // once with its totals added.
            return CountEngine.MergeCounts(parts);
        }

        /// <summary>Stores an open drawing's counts at its save, so the register holds what the file
        /// on disk now holds.</summary>
        public static void SnapshotOpenDoc(string path, Database db, List<BlockDef> blocks, List<Category> cats)
        {
            if (string.IsNullOrEmpty(path) || db == null) return;
            var handles = new Dictionary<string, List<string>>();
            var styles = new Dictionary<string, Dictionary<string, int>>();
            var rows = Scan(db, blocks, cats, handles, styles);
            var fi = new FileInfo(path);
            // Stored under the register's spelling so that later lookups by that path find these
            // rows.
            string listed = ListedSpelling(path) ?? path;
            // Where the file does not exist, an empty stamp and size zero are stored; JudgedNow
            // then never treats the rows as current.
            Db.SaveDrawingScan(listed, fi.Exists ? Stamp(fi) : "", fi.Exists ? fi.Length : 0,
                ToSnapshotRows(listed, rows, handles), ToStyleRows(listed, styles));
            // The list is replaced with just this drawing rather than added to.
            LastReadFromSave = new List<string> { listed };
        }

        /// <summary>Re-reads a closed drawing the suite itself has just written, so its stored counts
        /// are of the file as written and it is not taken for a change made outside. False where the
        /// file is open or missing.</summary>
        public static bool AcknowledgeOwnWrite(string path, List<BlockDef> blocks, List<Category> cats)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return false;
            // An open drawing is left to its live count and save snapshot, so it is not read here.
            if (OpenDocPaths().Contains(Full(path))) return false;
            // Read and stored under the register's spelling where it has one, so the new stamp
            // replaces that drawing's earlier record.
            ReadAndStore(ListedSpelling(path) ?? path, blocks, cats);
            return true;
        }

        #endregion
    }
}
