using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// The library folder's ADDRESS BOOK: where every kind of file lives, in BOTH layouts,
    /// with the one switch — library.db at the top = the new layout, else the old one.
    /// Nothing is moved here: a library opens under the layout it has.
    /// No other file guesses a library sub-path.
    /// </summary>
    public static class LibraryHome
    {
        // The new layout's names.
        public const string DbName = "library.db";
        public const string OldDbName = "landscape_suite.db";
        public const string MovedNoteName = "This Library Moved.txt";   // the breadcrumb note left in a moved library's old folder.
        public const string MovesMapName = "library.moves.tsv"; // the file-moves map: old path<TAB>new path, one per line.
        public const string Drawn = "Drawn";
        public const string Photos = "Photos";
        public const string Thumbnails = "Thumbnails";
        public const string Presentation = "Presentation";
        public const string FromProjects = "From Projects";
        public const string Out = "Out";
        public const string Backups = "Backups";
        public const string Symbols = "Symbols";
        public const string Blocks = "Blocks";
        public const string Callouts = "Callouts";
        public const string Tiles = "Tiles";
        public const string Hatches = "Hatches";
        public const string Linetypes = "Linetypes";
        public const string PlotStyles = "Plot Styles";
        // Thumbnail kinds: in the new layout each kind is a real child folder under
        // Thumbnails. The old layout keeps the flat shape.
        public const string ThumbItems = "Items";
        public const string ThumbSymbols = "Symbols";
        public const string ThumbOverlays = "Overlays";
        public const string ThumbPatterns = "Patterns";
        public const string ThumbFinishes = "Finishes";
        public const string ThumbTrueTiles = "True Tiles";   // Old-layout flat analog: Thumbs\TrueTiles.
        public const string ThumbSwatches = "Swatches";
        // The Brands button's per-type files live here.
        public const string Brands = "Brands";
        public const string OldBandPatterns = "Old Band Patterns"; // the retired pattern samples' shelf.

        /// <summary>OLD-layout folder name for a kind, relative to the library root — exactly
        /// what the openers have always prefixed.</summary>
        public static string OldRel(Kind k)
        {
            switch (k)
            {
                case Kind.Symbols: return "Symbols";
                case Kind.Blocks: return "Blocks";
                case Kind.Callouts: return "Callouts";
                case Kind.Tiles: return "Tiles";
                case Kind.Hatches: return "Hatches";
                case Kind.Linetypes: return "Linetypes";
                case Kind.PlotStyles: return "Plot Styles";
                case Kind.Photos: return "Photos";
                case Kind.Thumbnails: return "Thumbs";
                case Kind.Presentation: return "Presentation";
                case Kind.FromProjects: return "FromProjects";
                case Kind.Out: return "Exports";
                default: return "Backups";
            }
        }
        /// <summary>NEW-layout folder name for a kind (underneath Drawn, Photos,
        /// Thumbnails, Presentation, From Projects, Out, Backups — root names kept).</summary>
        public static string NewRel(Kind k)
        {
            switch (k)
            {
                case Kind.Symbols: return @"Drawn\Symbols";
                case Kind.Blocks: return @"Drawn\Blocks";
                case Kind.Callouts: return @"Drawn\Callouts";
                case Kind.Tiles: return @"Drawn\Tiles";
                case Kind.Hatches: return @"Drawn\Hatches";
                case Kind.Linetypes: return @"Drawn\Linetypes";
                case Kind.PlotStyles: return @"Drawn\Plot Styles";
                case Kind.Photos: return Photos;
                case Kind.Thumbnails: return Thumbnails;
                case Kind.Presentation: return Presentation;
                case Kind.FromProjects: return FromProjects;
                case Kind.Out: return Out;
                default: return Backups;
            }
        }
        public enum Kind
        {
            Symbols, Blocks, Callouts, Tiles, Hatches, Linetypes, PlotStyles,
            Photos, Thumbnails, Presentation, FromProjects, Out, Backups
        }

        #region The two switches

        /// <summary>The NEW layout is live the day library.db sits at the top of the library
        /// folder. Checked against THAT library so a multi-library session can never mix the
        /// two layouts up.</summary>
        public static bool IsNewLayout(string root)
        {
            if (string.IsNullOrEmpty(root)) return false;
            var clean = root.TrimEnd('\\', '/');
            bool hit;
            // Answers are cached per trimmed root, ignoring case, so "C:\Lib\" and "c:\lib" share
            // one entry. A library that later gains library.db still reads as old until Forget()
            // is called.
            lock (Gate) if (_isNew.TryGetValue(clean, out hit)) return hit;
            hit = false;
            // An error while probing counts as the old layout, and that answer is cached too.
            try { hit = File.Exists(Path.Combine(clean, DbName)); } catch { }
            // The disk probe runs outside the lock, so two threads may both probe; both write the
            // same answer, so the race does no harm.
            lock (Gate) _isNew[clean] = hit;
            return hit;
        }

        /// <summary>Forget the cached layout answers and the loaded move maps.</summary>
        public static void Forget()
        {
            lock (Gate) _isNew.Clear();
            lock (MapGate) _maps.Clear();
        }

        /// <summary>"library.db" at the top of THIS folder (new layout), else
        /// "landscape_suite.db" (old layout). The one switch between the two layouts' db
        /// files.</summary>
        public static string DbFileIn(string dir)
        {
            if (string.IsNullOrEmpty(dir)) return OldDbName;
            try
            {
                string nw = Path.Combine(dir, DbName);
                if (File.Exists(nw)) return nw;
            }
            catch { }
            return Path.Combine(dir, OldDbName);
        }

        /// <summary>True when either layout's db file sits in the folder.</summary>
        public static bool HasDbFile(string dir)
        {
            if (string.IsNullOrEmpty(dir)) return false;
            try { return File.Exists(Path.Combine(dir, DbName)) || File.Exists(Path.Combine(dir, OldDbName)); }
            catch { return false; }
        }

        /// <summary>Make this folder a new-layout library: an empty library.db at the top,
        /// the seven top folders and the Drawn kind folders. Does nothing when a db is
        /// already there. Forgets the cached layout answers and the move maps afterwards.</summary>
        public static void NewLibraryHere(string dir)
        {
            // A folder that already holds either layout's db is left untouched, so an old library
            // is never turned into a new one here.
            if (string.IsNullOrEmpty(dir) || HasDbFile(dir)) return;
            Directory.CreateDirectory(dir);
            using (File.Create(Path.Combine(dir, DbName))) { }
            foreach (var s in Seven) Directory.CreateDirectory(Path.Combine(dir, s));
            foreach (var s in DrawnKinds) Directory.CreateDirectory(Path.Combine(Path.Combine(dir, Drawn), s));
            // The cached "old layout" answer for this folder is stale now that library.db exists,
            // so it has to be dropped.
            Forget();
        }

        /// <summary>This session's library folder or null.</summary>
        private static string Root()
        {
            try { return Db.LibraryRoot; } catch { return null; }
        }

        /// <summary>The kind's folder of the ACTIVE library — full directory. Unconfigured →
        /// Combine('', rel) = a relative path.</summary>
        public static string Dir(Kind k)
        {
            // With no active library this is a bare relative name such as "Symbols", which
            // resolves against the process's current directory.
            return In(Root() ?? "", k);
        }

        /// <summary>The same for a SPECIFIC library folder.</summary>
        public static string In(string root, Kind k)
        {
            return Path.Combine(root ?? "", IsNewLayout(root) ? NewRel(k) : OldRel(k));
        }

        /// <summary>Every seat Hatches could sit in — the library's own layout first, then
        /// the OTHER layout's — each exactly once.</summary>
        public static List<string> HatchesSearch(string root)
        {
            var out_ = new List<string>();
            if (string.IsNullOrEmpty(root)) return out_;
            string hereRel = OldRel(Kind.Hatches), theOther = NewRel(Kind.Hatches);
            // In a new-layout library its own seat is Drawn\Hatches and the other is Hatches, so
            // the two names swap.
            if (IsNewLayout(root)) { string h = hereRel; hereRel = theOther; theOther = h; }
            string a = In(root, Kind.Hatches);
            string b = Path.Combine(root, theOther);
            out_.Add(a);
            // If both seats resolve to the same folder, it is listed once. For a non-empty root
            // the two relative names always differ, so in practice both seats are listed.
            if (!string.Equals(a.TrimEnd('\\'), b.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) out_.Add(b);
            return out_;
        }
        /// <summary>First "name.pat" found in the folder list, in order.
        /// Never throws on a junk seat — a seat that isn't there or can't be read is
        /// skipped.</summary>
        public static string FirstPat(string name, System.Collections.Generic.IEnumerable<string> dirs)
        {
            if (string.IsNullOrEmpty(name) || dirs == null) return null;
            foreach (var d in dirs)
                if (!string.IsNullOrEmpty(d)) try { string fp = Path.Combine(d, name + ".pat"); if (File.Exists(fp)) return fp; } catch { }
            return null;
        }

        #endregion

        #region The matcher (category names)

        /// <summary>A root category's LIBRARY folder name — the shared rule (LibraryLayout).
        /// No name at all reads as Other.</summary>
        public static string DomainFolder(string rootCategoryName)
        {
            // A blank or whitespace-only name maps to "Other" without calling LibraryLayout.
            return string.IsNullOrWhiteSpace(rootCategoryName) ? "Other" : LibraryLayout.FolderName(rootCategoryName);
        }

        /// <summary>A category's TOP ROOT's NAME from its id, walking the ParentId pointers.
        /// null when the id isn't one this library knows.</summary>
        public static string DomainOf(string categoryId)
        {
            var c = CategoryById(categoryId);
            return c == null ? null : RootOf(c).Name;
        }

        private static Category CategoryById(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            try
            {
                foreach (var c in Db.Library.Categories())
                    if (c.Id == id) return c;
            }
            catch { }
            return null;
        }

        private static Category RootOf(Category c)
        {
            List<Category> all;
            try { all = Db.Library.Categories(); } catch { return c; }
            Category cur = c;
            // The walk is capped at 20 steps, so a ParentId cycle or a very deep tree can't loop
            // forever; past that it returns wherever the walk stopped. A dangling parent id stops
            // the walk at the last category that was found.
            for (int g = 0; cur.ParentId != null && g++ < 20; )
            {
                var par = all.Find(x => x.Id == cur.ParentId);
                if (par == null) break;
                cur = par;
            }
            return cur;
        }

        /// <summary>NEW-layout thumbnail kind folders under Thumbnails, in code order.</summary>
        public static readonly string[] ThumbKinds = { ThumbItems, ThumbSymbols, ThumbOverlays, ThumbPatterns, ThumbFinishes, ThumbTrueTiles, ThumbSwatches };

        /// <summary>What KIND of thumb a stored name is — by its prefix (sym_/ovl/pat_);
        /// anything else reads as an item.</summary>
        public static string ThumbKindOf(string name)
        {
            string nm = Path.GetFileName(name ?? "") ?? "";
            if (nm.StartsWith("sym_", StringComparison.OrdinalIgnoreCase)) return ThumbSymbols;
            // "ovl" has no underscore, unlike "sym_" and "pat_", so any name that starts with
            // "ovl" counts as an overlay.
            if (nm.StartsWith("ovl", StringComparison.OrdinalIgnoreCase)) return ThumbOverlays;
            if (nm.StartsWith("pat_", StringComparison.OrdinalIgnoreCase)) return ThumbPatterns;
            return ThumbItems;
        }

        /// <summary>The NEW-layout kind folder for a thumb name (new layout only; old layout
        /// keeps the flat folder).</summary>
        public static string ThumbFolderIn(string root, string name)
        {
            string f = In(root, Kind.Thumbnails);
            return IsNewLayout(root) ? Path.Combine(f, ThumbKindOf(name)) : f;
        }

        /// <summary>An old-layout thumbnail subfolder, placed under the library's own
        /// layout.</summary>
        public static string ThumbSubIn(string root, string oldSub)
        {
            string f = In(root, Kind.Thumbnails);
            // Any old subfolder that isn't one of the four named ones is nested under Items, e.g.
            // "Plants" becomes Thumbnails\Items\Plants.
            return IsNewLayout(root) ? Path.Combine(f, ThumbSubNew(oldSub)) : Path.Combine(f, oldSub);
        }
        /// <summary>The one mapping from an old-layout thumbnail subfolder to its new-layout
        /// place.</summary>
        public static string ThumbSubNew(string oldSub)
        {
            if (string.Equals(oldSub, "TrueTiles", StringComparison.OrdinalIgnoreCase)) return ThumbTrueTiles;
            if (string.Equals(oldSub, ThumbPatterns, StringComparison.OrdinalIgnoreCase)) return ThumbPatterns;
            if (string.Equals(oldSub, ThumbFinishes, StringComparison.OrdinalIgnoreCase)) return ThumbFinishes;
            if (string.Equals(oldSub, ThumbSwatches, StringComparison.OrdinalIgnoreCase)) return ThumbSwatches;
            return Path.Combine(ThumbItems, oldSub);
        }

        /// <summary>The code of one file name: 'LS-TILE-BRK-003' from 'LS-TILE-BRK-003.dwg' or
        /// 'LS-TILE-BRK-003-1.jpg'; null if the name carries no code.</summary>
        public static string CodeIn(string fileName)
        {
            string nm = Path.GetFileNameWithoutExtension(fileName ?? "") ?? "";
            var mt = CodeRx.Match(nm);
            return mt.Success ? mt.Groups[1].Value.ToUpperInvariant() : null;
        }
        /// <summary>
        /// The code must be "LS-", two alphanumeric parts, then at least three digits; an optional
        /// trailing "-digits" is the photo's sequence suffix and is dropped from the code. Example:
        /// "LS-TILE-BRK-003-1" gives "LS-TILE-BRK-003". The result is upper-cased, so
        /// "ls-tile-brk-003" yields the same code.
        /// </summary>
        private static readonly Regex CodeRx = new Regex(@"^(LS-[A-Z0-9]+-[A-Z0-9]+-(\d{3,}))(-\d+)?$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>The next number of the sequence across the given folders: one past the
        /// highest number any file there holds, 1 if none. Folders are crawled, never a db
        /// read.</summary>
        public static int NextNumber(string dom, string kind, params string[] dirs)
        {
            int hi = 0;
            string fam = "LS-" + dom + "-" + kind + "-";
            foreach (var d in dirs)
              try { if (string.IsNullOrEmpty(d) || !Directory.Exists(d)) continue;
                // The file filter only narrows the crawl; CodeIn and the prefix check below still
                // decide, so "LS-TILE-BRK-003 copy.dwg" carries no code and is not counted.
                foreach (var fp in Directory.GetFiles(d, fam + "*"))
                {
                    string code = CodeIn(fp);
                    if (code == null || !code.StartsWith(fam, StringComparison.OrdinalIgnoreCase)) continue;
                    int who;
                    // The number is whatever follows the family prefix, so "LS-TILE-BRK-012"
                    // counts as 12 and the next number is 13. A family member with a non-numeric
                    // tail is ignored rather than stopping the crawl.
                    if (int.TryParse(code.Substring(fam.Length), NumberStyles.Integer, CultureInfo.InvariantCulture, out who) && who > hi) hi = who;
                }
              } catch { }
            return hi + 1;
        }

        /// <summary>The pieces of a category's code: returns the domain code (from its
        /// root), gives the root's folder name and the KIND fragment of the category's
        /// name.</summary>
        private static string DomKind(string categoryId, out string domFolder, out string kind)
        {
            var c = CategoryById(categoryId);
            var root = c == null ? null : RootOf(c);
            domFolder = DomainFolder(root == null ? null : root.Name);
            kind = LibraryLayout.KindCode(c == null ? "" : c.Name);
            return LibraryLayout.DomainCode(root == null ? "" : root.Name);
        }

        /// <summary>The code one of the item's files already wears, or null.</summary>
        public static string ItemCodeOf(string blockId)
        {
            if (string.IsNullOrEmpty(blockId)) return null;
            try
            {
                foreach (var seat in Db.LibraryFilesOfItem(blockId))
                { string nm = CodeIn(seat); if (nm != null) return nm; }
            }
            catch { }
            return null;
        }

        /// <summary>The photos folder for a domain: Photos\&lt;domain&gt; in the new layout,
        /// oldDir in the old one. Created here when possible.</summary>
        public static string PhotoDir(string domainRootName, string oldDir)
        {
            string root = Root() ?? "";
            string folder = IsNewLayout(root)
                ? Path.Combine(In(root, Kind.Photos), DomainFolder(domainRootName))
                : oldDir;
            try { if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder); } catch { }
            return folder;
        }

        /// <summary>The root category name of an item: by its category id, else by the
        /// item's own category.</summary>
        public static string DomainOfItem(string blockId, string categoryId)
        {
            string dom = DomainOf(categoryId);
            // The item lookup is tried only when the category id gave nothing and there is an item
            // id to look up.
            if (dom != null || string.IsNullOrEmpty(blockId)) return dom;
            try
            {
                var it = Db.LibraryItem(blockId);
                return it == null ? null : DomainOf(it.CategoryId);
            }
            catch { return null; }
        }

        /// <summary>NEW layout: where an entity's picture goes — Photos\&lt;domain&gt;\LS-dom-cat-###-n.jpg.
        /// The code comes from a sibling file, else from the item's own files, else a fresh
        /// number is minted across the Photos and Blocks folders of the domain; -n is the
        /// first free one. Old layout → oldTarget unchanged.</summary>
        public static string PhotoTarget(string blockId, string categoryId, IEnumerable<string> siblings, string oldTarget)
        {
            string root = Root();
            if (!IsNewLayout(root) || string.IsNullOrEmpty(oldTarget)) return oldTarget;
            if (string.IsNullOrEmpty(categoryId) && !string.IsNullOrEmpty(blockId))
            { try { var it = Db.LibraryItem(blockId); if (it != null) categoryId = it.CategoryId; } catch { } }
            // k is the domain code and dom is the domain's folder name; a category that can't be
            // found gives empty names, which LibraryLayout turns into its defaults (the folder
            // becomes "Other").
            string dom, kind, k = DomKind(categoryId, out dom, out kind);
            string folder = Path.Combine(In(root, Kind.Photos), dom);
            string code = null;
            if (siblings != null) foreach (var s in siblings) { code = CodeIn(s); if (code != null) break; }
            if (code == null) code = ItemCodeOf(blockId);
            // A fresh number counts both the Photos and the Blocks folder of the domain, so a new
            // photo code never reuses a number a drawing already holds. BlockTarget crawls the
            // same two folders, in the other order.
            if (code == null) code = LibraryLayout.Code(k, kind, NextNumber(k, kind, folder, Path.Combine(In(root, Kind.Blocks), dom)));
            string ext = (Path.GetExtension(oldTarget) ?? "").ToLowerInvariant();
            if (ext.Length == 0) ext = ".jpg";
            // ".jpeg" is folded into ".jpg", so one code's photos always share one extension and
            // the -n probe sees them all.
            if (ext == ".jpeg") ext = ".jpg";
            try { Directory.CreateDirectory(folder); } catch { }
            // The first free -n wins, so a gap left by a deleted photo is filled again. The check
            // and the later write are separate steps, so two writers can pick the same name.
            for (int n = 1; n < 10000; n++)
            {
                string cand = Path.Combine(folder, code + "-" + n.ToString(CultureInfo.InvariantCulture) + ext);
                if (!File.Exists(cand)) return cand;      // the first -n with room is OURS
            }
            // This is reached only when -1 through -9999 all exist; six characters of a fresh GUID
            // then stand in for the number.
            return Path.Combine(folder, code + "-" + Guid.NewGuid().ToString("N").Substring(0, 6) + ext);
        }

        /// <summary>NEW layout: where a symbol file goes — Drawn\Symbols\&lt;domain&gt;\
        /// LS-dom-cat-### + extension.
        /// OldLayout → oldDir\oldName.</summary>
        public static string SymbolTarget(string categoryId, string oldDir, string oldName)
        {
            string root = Root();
            if (!IsNewLayout(root)) return Path.Combine(oldDir ?? "", oldName ?? "");
            string dom, kind, k = DomKind(categoryId, out dom, out kind);
            string folder = Path.Combine(In(root, Kind.Symbols), dom);
            string ext = Path.GetExtension(oldName ?? "");
            if (string.IsNullOrEmpty(ext)) ext = ".dwg";
            return Path.Combine(folder, LibraryLayout.Code(k, kind, NextNumber(k, kind, folder)) + ext.ToLowerInvariant());
        }

        /// <summary>NEW layout: where a drawing goes — Drawn\Blocks\&lt;domain&gt;\LS-dom-cat-###,
        /// keeping a code the item already wears. OldLayout → oldDir\oldName.</summary>
        public static string BlockTarget(string blockId, string categoryId, string oldDir, string oldName)
        {
            string root = Root();
            if (!IsNewLayout(root)) return Path.Combine(oldDir ?? "", oldName ?? "");
            string dom, kind, k = DomKind(categoryId, out dom, out kind);
            string folder = Path.Combine(In(root, Kind.Blocks), dom);
            string code = ItemCodeOf(blockId) ?? LibraryLayout.Code(k, kind, NextNumber(k, kind, folder, Path.Combine(In(root, Kind.Photos), dom)));
            string ext = Path.GetExtension(oldName ?? "");
            if (string.IsNullOrEmpty(ext)) ext = ".dwg";
            return Path.Combine(folder, code + ext.ToLowerInvariant());
        }

        /// <summary>(root category NAME, child NAME) → the child category's id, else the
        /// root's id, else null when no root of that name exists.</summary>
        public static string CategoryIdByNames(string rootName, string subName)
        {
            try
            {
                var cats = Db.Library.Categories();
                var root = Db.RootNamedIn(cats, rootName);
                if (root == null) return null;
                if (string.IsNullOrEmpty(subName)) return root.Id;
                foreach (var c in cats)
                    if (c.ParentId == root.Id && string.Equals(c.Name, subName, StringComparison.OrdinalIgnoreCase)) return c.Id;
                return root.Id;
            }
            catch { return null; }
        }

        #endregion

        #region Paths that survive a move

        /// <summary>The library-folder-relative, slash-joined path of absolute 'full',
        /// or 'full' unchanged when it is NOT under root (or either is empty).</summary>
        public static string Rel(string root, string full)
        {
            if (string.IsNullOrEmpty(full) || string.IsNullOrEmpty(root)) return full;
            // The trailing separator makes C:\Lib match C:\Lib\a but not C:\Library\a. The root
            // folder itself is not under the root, so it comes back unchanged.
            string nr = root.Replace('/', '\\').TrimEnd('\\') + "\\";
            string fp = full.Replace('/', '\\');
            if (!fp.StartsWith(nr, StringComparison.OrdinalIgnoreCase)) return full;
            return fp.Substring(nr.Length).Replace('\\', '/');
        }

        /// <summary>Rel() against the ACTIVE library root.</summary>
        public static string Rel(string full)
        {
            return Rel(Root(), full);
        }

        /// <summary>The write-side half of Rel: library-folder-relative in the new layout
        /// for a rooted path, the path unchanged otherwise.</summary>
        public static string ToStored(string full)
        {
            if (string.IsNullOrEmpty(full)) return full;
            string root = Root();
            // The old layout stores rooted paths exactly as they are; only the new layout stores
            // paths relative to the library.
            if (!IsNewLayout(root) || !Path.IsPathRooted(full)) return full;
            return Rel(root, full);
        }

        /// <summary>The read-side half of Rel — an absolute path passes through; a relative
        /// one is placed under the active library, and when nothing is there the library's
        /// move map is asked where it went.</summary>
        public static string Full(string stored)
        {
            if (string.IsNullOrEmpty(stored)) return stored;
            try
            {
                if (Path.IsPathRooted(stored)) return stored;
                string root = Root() ?? "";
                // Stored relative paths use '/', so they are turned back into '\' before being
                // joined under the root.
                string cand = Path.Combine(root, stored.Replace('/', '\\'));
                if (File.Exists(cand) || Directory.Exists(cand)) return cand;
                string mapped = MovedTo(root, stored);
                // The map is asked only when nothing sits at the direct path, so a file that is
                // really present always wins over the map. When the map doesn't know the path
                // either, the direct path is returned even though nothing is there.
                if (mapped != null) return Path.Combine(root, mapped.Replace('/', '\\'));
                return cand;
            }
            catch { return stored; }
        }

        /// <summary>The library-relative tail of any path: from the last new-layout top
        /// folder, or from the last old-layout kind folder (with its new-layout top folder
        /// when one sits just above it); null when none is found.</summary>
        public static string TailOf(string p)
        {
            if (string.IsNullOrEmpty(p)) return null;
            string[] parts = p.Replace('/', '\\').Split('\\');
            // The search starts one part before the last, so a bare file name never counts as a
            // folder. It walks backward, so the deepest matching folder wins.
            for (int i = parts.Length - 2; i >= 0; i--)
            {
                foreach (var o in Outer)
                    if (string.Equals(parts[i], o, StringComparison.OrdinalIgnoreCase))
                        return string.Join("\\", parts, i, parts.Length - i);
                foreach (var t in OldTrees)
                    if (string.Equals(parts[i], t, StringComparison.OrdinalIgnoreCase))
                    {
                        // An old-layout kind folder sitting directly under Drawn, Thumbnails or
                        // From Projects keeps that top folder, e.g. "...\Drawn\Hatches\x.pat"
                        // gives "Drawn\Hatches\x.pat".
                        if (i > 0)
                            foreach (var up in Outer)
                                if (string.Equals(parts[i - 1], up, StringComparison.OrdinalIgnoreCase))
                                    return string.Join("\\", parts, i - 1, parts.Length - i + 1);
                        return string.Join("\\", parts, i, parts.Length - i);
                    }
            }
            return null;
        }

        /// <summary>The CAD support path with the library's hatch, linetype and pattern
        /// folders in it; the old library's hatch and linetype folders are swapped out when
        /// the library moved.</summary>
        public static string SupportPath(string sp, string movedFrom, string hatches, string linetypes, string oldPatterns, string patterns)
        {
            string path = sp;
            // The moved-from library's old-layout hatch and linetype folders are replaced with the
            // current ones before the final pass adds the current folders.
            if (!string.IsNullOrEmpty(movedFrom))
            {
                path = ThisPc.SupportPathWith(path, null, Path.Combine(movedFrom, OldRel(Kind.Hatches)), hatches);
                path = ThisPc.SupportPathWith(path, null, Path.Combine(movedFrom, OldRel(Kind.Linetypes)), linetypes);
            }
            return ThisPc.SupportPathWith(path, new List<string> { hatches, linetypes, patterns }, oldPatterns, patterns);
        }

        /// <summary>The new relative path of an old one, per the library's move map; null
        /// when the map doesn't know it.</summary>
        public static string MovedTo(string root, string oldRel)
        {
            if (string.IsNullOrEmpty(root) || string.IsNullOrEmpty(oldRel)) return null;
            var map = MapOf(root);
            if (map == null || map.Count == 0) return null;
            string to;
            // Lookups go through Key, so "\Drawn\a.dwg" and "Drawn/a.dwg" find the same entry,
            // with case ignored.
            return map.TryGetValue(Key(oldRel), out to) ? to : null;
        }

        /// <summary>The move map's key for a relative path: forward slashes, no leading
        /// slash.</summary>
        public static string Key(string rel)
        {
            return (rel ?? "").Replace('\\', '/').TrimStart('/');
        }

        private static Dictionary<string, string> MapOf(string root)
        {
            var clean = root.TrimEnd('\\', '/');
            Dictionary<string, string> map;
            // Each map is loaded once per root and kept until Forget(); later edits to the file
            // aren't seen before then.
            lock (MapGate) if (_maps.TryGetValue(clean, out map)) return map;
            map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                string fp = Path.Combine(clean, MovesMapName);
                if (File.Exists(fp))
                    foreach (var line in File.ReadAllLines(fp, Encoding.UTF8))
                    {
                        int tab = line.IndexOf('\t');
                        // Lines with no tab, or with an empty old path, are skipped. A repeated
                        // old path keeps its last line. The new path is stored as written and
                        // normalised only by Full.
                        if (tab > 0) map[Key(line.Substring(0, tab))] = line.Substring(tab + 1);
                    }
            }
            catch { }
            lock (MapGate) _maps[clean] = map;
            return map;
        }

        /// <summary>The folder a moved library went to — the first rooted line of the
        /// breadcrumb note in its old folder; null when there is no note.</summary>
        public static string MovedToFolder(string oldRoot)
        {
            if (string.IsNullOrEmpty(oldRoot)) return null;
            try
            {
                string note = Path.Combine(oldRoot, MovedNoteName);
                if (!File.Exists(note)) return null;
                foreach (var line in File.ReadAllLines(note, Encoding.UTF8))
                {
                    string t = (line ?? "").Trim();
                    // The length check skips lines too short to be a folder path, and only rooted
                    // lines count, so prose lines in the note are passed over.
                    if (t.Length > 2 && Path.IsPathRooted(t)) return t;
                }
            }
            catch { }
            return null;
        }

        /// <summary>Follows the breadcrumb notes, at most three hops, as long as each new
        /// folder holds a library db.</summary>
        public static string Follow(string said)
        {
            string at = said;
            // The three-hop limit stops a loop of notes pointing back at each other. A hop whose
            // target holds no db ends the walk at the last folder that did.
            for (int hop = 0; hop < 3 && !string.IsNullOrEmpty(at); hop++)
            {
                string next = MovedToFolder(at);
                if (string.IsNullOrEmpty(next) || !HasDbFile(next)) break;
                at = next;
            }
            return at;
        }

        /// <summary>The folder this library was moved from, per its library.json; null when
        /// not recorded.</summary>
        public static string MovedFrom(string root)
        {
            var doc = ReadJson(root);
            if (doc == null) return null;
            var node = doc["moved_from"];
            // A missing or empty "moved_from" both read as not moved.
            string from = node == null ? null : node.AsString;
            return string.IsNullOrEmpty(from) ? null : from;
        }

        internal static Json.Node ReadJson(string root)
        {
            if (string.IsNullOrEmpty(root)) return null;
            try
            {
                string fp = Path.Combine(root, "library.json");
                if (!File.Exists(fp)) return null;
                return Json.Parse(File.ReadAllText(fp, Encoding.UTF8));
            }
            catch { return null; }
        }

        #endregion

        /// <summary>The new layout's seven top folders.</summary>
        public static readonly string[] Seven = { Drawn, Photos, Thumbnails, Presentation, FromProjects, Out, Backups };
        /// <summary>The kind folders under Drawn.</summary>
        public static readonly string[] DrawnKinds = { Symbols, Blocks, Callouts, Tiles, Hatches, Linetypes, PlotStyles };

        private static readonly Dictionary<string, bool> _isNew = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        private static readonly object Gate = new object();
        private static readonly string[] OldTrees = { "Thumbs", "Photos", "Symbols", "Callouts", "Blocks", "Hatches", "Linetypes", "Tiles", "FromProjects", "Presentation", "TableCrops" };
        private static readonly string[] Outer = { "Drawn", "Thumbnails", "From Projects" };
        private static readonly Dictionary<string, Dictionary<string, string>> _maps = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        private static readonly object MapGate = new object();
    }
}
