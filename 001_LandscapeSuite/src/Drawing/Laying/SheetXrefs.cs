/*
 * Reads each resolved xref attached to the host drawing through that xref's own database and turns
 * its model space into paper strokes, callout tags and block symbols. It then lends them to the
 * sheet through the insert's transform. CarryAll gathers the host's hidden xref layers once and
 * calls CarryOne for each insert. CarryOne gets a Read from Get, which either returns a cached one
 * or builds one with ReadNow, where Seen records block symbols and nested xrefs. It then maps,
 * filters and clips the results and recurses into the nested xrefs. Reads are cached per file in
 * shared static state under a lock, ordered most recent first and trimmed to Kept files.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Laying;
using LandscapeSuite.Core.Lay;
using static LandscapeSuite.Core.TagSpacing;

namespace LandscapeSuite.Drawing.Laying
{
    /// <summary>
    /// The work file's own xrefs are read AS ITS FILES, and what is read from them is LENT to the sheet's paper.
    /// </summary>
    internal static class SheetXrefs
    {
        /// <summary>
        /// One file's read, still in that xref's own coordinates; Stamp is the file's last-write
        /// ticks that the cache compares, Den is the raw plot denominator (0 when unreadable), and
        /// Nested is filled by Seen during the read.
        /// </summary>
        internal sealed class Read
        {
            public List<PaperPrim> Prims = new List<PaperPrim>();
            public List<Tag>       Tags  = new List<Tag>();
            public List<SymbolRec> Symbols = new List<SymbolRec>();
            public readonly List<Inner>     Nested = new List<Inner>();
            public long   Stamp;
            public double Den;
            public string Path = "";
            public long   Ms;
        }
        /// <summary>An xref nested INSIDE the work file's own xref — its geometry has to ride two transforms to reach the paper.</summary>
        internal sealed class Inner
        {
            public string Name = "";
            public string Path = "";
            public string Status = "";
            /// <summary>
            /// M is the nested insert's block transform inside the parent xref; Clip, when present,
            /// is in the parent xref's coordinates.
            /// </summary>
            public Xf2    M;
            public List<LayPt> Clip;
            public bool   Resolved;
        }

        /// <summary>
        /// Cached reads keyed by file path ignoring case; _order holds the same keys, front most
        /// recently used, back the next to be evicted.
        /// </summary>
        static readonly Dictionary<string, Read> _cache = new Dictionary<string, Read>(StringComparer.OrdinalIgnoreCase);
        static readonly LinkedList<string> _order = new LinkedList<string>();
        public const  int Kept = 8;
        /// <summary>
        /// Depth starts at 0 and recursion stops once it exceeds Deepest, so at most five levels
        /// are carried.
        /// </summary>
        public const  int Deepest = 4;
        /// <summary>
        /// Total milliseconds spent on uncached reads, only ever added to here.
        /// </summary>
        public static long ColdMs;

        static long StampOf(string path)
        {
            // Returns 0 for a missing file or any failure, and Get never treats a 0 stamp as a
            // cache hit.
            try { return File.Exists(path) ? File.GetLastWriteTimeUtc(path).Ticks : 0L; } catch { return 0L; }
        }

        /// <summary>
        /// dbs is keyed by insert handle; an unresolved insert or one with no database is skipped.
        /// </summary>
        public static void CarryAll(Document doc, Transaction tr, SheetRead s, IList<XrefRec> inserts,
            Dictionary<string, Database> dbs, PlotStyleFile ctb, int lwd, List<PaperPrim> prims, List<SymbolRec> symbols)
        {
            var hidden = HiddenHostLayers(tr, doc.Database);
            foreach (var x in inserts)
            {
                if (x == null || !x.Resolved) continue;
                Database xdb;
                if (!dbs.TryGetValue(x.Handle ?? "", out xdb) || (xdb == null)) continue;
                CarryOne(doc, s, x.Name, x.Path, xdb, x.M, x.Clip, x.Handle, ctb, lwd, hidden, prims, symbols, 0);
            }
        }

        // The work file's own xref carries the sheet's background, its other sub-masters' bubbles, and
        // the xrefs THAT drawing references, each one's geometry carried through both transforms.
        static void CarryOne(Document doc, SheetRead s, string name, string path, Database xdb, Xf2 m,
            List<LayPt> clip, string insertHandle, PlotStyleFile ctb, int lwd, HashSet<string> hidden,
            List<PaperPrim> prims, List<SymbolRec> symbols, int depth)
        {
            if (depth > Deepest || (xdb == null)) return;
            var w = Get(doc, xdb, path, ctb, lwd);
            if (w == null) return;

            // The first path recorded for a given xref name is kept; later ones do not overwrite
            // it.
            if (!string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(w.Path) && !s.XrefPaths.ContainsKey(name)) s.XrefPaths[name] = w.Path;

            var keep = new List<PaperPrim>();
            foreach (var p in w.Prims)
            {
                var c = PaperXform.Carry(p, m, name, insertHandle);
                if (c == null) continue;
                // Carried layers matching a host layer that is off, frozen or non-plotting are
                // dropped.
                if (c.Layer.Length > 0 && hidden.Contains(c.Layer)) continue;
                keep.Add(c);
            }
            // A clip needs at least three points to form a polygon; fewer means no clipping.
            if (clip != null && clip.Count >= 3) keep = PaperClip.Inside(keep, clip);
            prims.AddRange(keep);

            foreach (var t in w.Tags)
            {
                var c = PaperXform.Carry(t, m, name);
                if (c == null) continue;
                if (c.Layer.Length > 0 && hidden.Contains(c.Layer)) continue;
                LayPt mid;
                // Tags are tested by one representative point rather than by shape; a tag with
                // neither quad nor arrow has no point and is kept.
                if ((clip != null) && (clip.Count >= 3) && Mid(c, out mid) && !LayMath.Inside(clip, mid)) continue;
                // These five SheetRead lists are appended together and must stay index-aligned,
                // since later removal deletes the same index from each.
                s.Tags.Add(c); s.TagIsArea.Add(c.Area);
                s.TagLayers.Add(c.Layer ?? ""); s.TagDen.Add(w.Den); s.TagXref.Add(name ?? "");
            }
            foreach (var y in w.Symbols)
            {
                // Each symbol's four corners are mapped through the insert transform and its layer
                // renamed to the host's form; no clip or hidden-layer test is applied to symbols
                // here.
                symbols.Add(new SymbolRec
                {
                    Handle = y.Handle, Name = y.Name, Xref = name ?? "",
                    Layer = PaperXform.HostLayer(name, y.Layer),
                    Corners = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(y.Corners, c => m.Apply(c))),
                });
            }
            foreach (var n in w.Nested)
            {
                if (!n.Resolved) continue;
                var innerDb = NestedDb(xdb, n.Name);
                if (innerDb == null) continue;
                // Composes the parent insert transform with the nested insert's, so nested
                // coordinates reach the paper in one step.
                var both = m.Then(n.M);
                // The nested clip is mapped into paper space by the parent transform; when there
                // is none, the parent's clip is passed down instead.
                var clp = n.Clip == null ? null : System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(n.Clip, c => m.Apply(c)));
                var sub = new List<PaperPrim>();
                // Marks where this nested xref's tags begin, so only those are rechecked against
                // the parent clip.
                int t0 = s.Tags.Count;
                CarryOne(doc, s, n.Name, n.Path, innerDb, both, clp ?? clip, insertHandle, ctb, lwd, hidden, sub, symbols, depth + 1);
                // When the nested xref has its own clip, the parent's clip still bounds what it carries.
                if ((clp != null) && (clip != null) && (clip.Count >= 3))
                {
                    sub = PaperClip.Inside(sub, clip);
                    // Walks backward so RemoveAt does not shift indices not yet visited; tags
                    // without a representative point stay.
                    for (int i = s.Tags.Count - 1; i >= t0; i--)
                    {
                        LayPt mid;
                        if (!Mid(s.Tags[i], out mid) || LayMath.Inside(clip, mid)) continue;
                        s.Tags.RemoveAt(i); s.TagIsArea.RemoveAt(i);
                        s.TagLayers.RemoveAt(i); s.TagDen.RemoveAt(i); s.TagXref.RemoveAt(i);
                    }
                }
                prims.AddRange(sub);
            }
        }

        // the nested xref's own database, when its block is a resolved xref in the parent.
        static Database NestedDb(Database parent, string name)
        {
            try
            {
                // Any failure opening the parent's block table yields null, and the nested xref is
                // skipped.
                using (var tr = parent.TransactionManager.StartOpenCloseTransaction())
                {
                    var bt = tr.GetObject(parent.BlockTableId, OpenMode.ForRead) as BlockTable;
                    Database d = null;
                    if ((bt != null) && bt.Has(name))
                    {
                        var br = tr.GetObject(bt[name], OpenMode.ForRead) as BlockTableRecord;
                        // Only a block that is an external reference and currently resolved
                        // supplies a database.
                        if ((br != null) && br.IsFromExternalReference && (br.XrefStatus == XrefStatus.Resolved))
                            d = br.GetXrefDatabase(false);
                    }
                    tr.Commit();
                    return d;
                }
            }
            catch { return null; }
        }

        // a symbol's midpoint, so a clipped one is left out the same as its own lines are — the anchor when it stands alone.
        static bool Mid(Tag t, out LayPt c)
        {
            c = new LayPt(0, 0);
            var q = t.Quad;
            // Quad holds four x,y pairs; corners (0,0),(4,0),(4,2),(0,2) average to (2,1).
            if ((q != null) && (q.Length >= 8)) { c = new LayPt((q[0] + q[2] + q[4] + q[6]) / 4.0, (q[1] + q[3] + q[5] + q[7]) / 4.0); return true; }
            if (t.HasArrow) { c = new LayPt(t.Ax, t.Ay); return true; }
            return false;
        }

        // an xref layer the host has OFF / frozen / Plot No is refused — without this a host-OFF layer's
        // own xref strokes are lent back and counted into a spacing check.
        static HashSet<string> HiddenHostLayers(Transaction tr, Database db)
        {
            var h = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                var lt = tr.GetObject(db.LayerTableId, OpenMode.ForRead) as LayerTable;
                if (lt == null) return h;
                foreach (ObjectId id in lt)
                {
                    var r = tr.GetObject(id, OpenMode.ForRead) as LayerTableRecord;
                    if (r == null) continue;
                    // Only names containing '|' are considered, which in AutoCAD marks
                    // xref-dependent layers.
                    if (((r.Name ?? "").IndexOf('|') < 0)) continue;
                    try { if (r.IsOff || r.IsFrozen || !r.IsPlottable) h.Add(r.Name); } catch { }
                }
            }
            catch { }
            return h;
        }

        static Read Get(Document doc, Database xdb, string path, PlotStyleFile ctb, int lwd)
        {
            // Prefers the database's own filename and falls back to the given path, so the cache
            // key and stamp follow the file actually loaded.
            string file = ""; try { file = xdb.Filename ?? ""; } catch { file = ""; }
            if (string.IsNullOrEmpty(file)) file = path ?? "";
            var stamp = StampOf(file);
            lock (_cache)
            {
                Read hit;
                // A hit needs an equal, non-zero stamp; a changed or missing file is read again.
                if (_cache.TryGetValue(file, out hit) && (hit.Stamp == stamp) && (stamp != 0L))
                { _order.Remove(file); _order.AddFirst(file); return hit; }
            }
            // The read runs outside the lock, so two misses on the same file both read it and the
            // later store replaces the earlier.
            var watch = Stopwatch.StartNew();
            var w = ReadNow(doc, xdb, file, stamp, ctb, lwd);
            ColdMs += watch.ElapsedMilliseconds;
            // A failed read is not cached, so the next call tries again.
            if (w == null) return null;
            lock (_cache)
            {
                _cache[file] = w; _order.Remove(file); _order.AddFirst(file);
                // Evicts from the back of the recency list until at most Kept files remain.
                while (_order.Count > Kept) { var f = _order.Last.Value; _order.RemoveLast(); _cache.Remove(f); }
            }
            return w;
        }

        static Read ReadNow(Document doc, Database xdb, string file, long stamp, PlotStyleFile ctb, int lwd)
        {
            var watch = Stopwatch.StartNew();
            var r = new Read { Path = file, Stamp = stamp };
            double mm;
            try { mm = ThumbnailService.MmPerUnitOf(xdb); } catch { mm = 1.0; }
            // A non-positive or NaN scale falls back to 1 mm per unit.
            if (!(mm > 0)) mm = 1.0;
            double den;
            try { string _; den = Ink.PlotDenominatorOf(xdb, out _); } catch { den = 0; }
            r.Den = den;
            // The raw denominator is stored, but 100 is used for the paper scale when it is 1 or
            // less.
            var dn = (den > 1) ? den : 100.0;
            var paperMm = PaperPane.PaperMmPerUnit(mm, dn);

            double fac = 1.0;
            try { fac = xdb.Ltscale; } catch { fac = 1.0; }
            try
            {
                using (var xtr = xdb.TransactionManager.StartOpenCloseTransaction())
                {
                    // 0.1 / paperMm is a tenth of a paper millimetre expressed in drawing units;
                    // SkipXrefs leaves nested xrefs to Seen rather than reading through them.
                    var lens = new LandscapeSuite.Drawing.Laying.LensPrintRead(xdb, ctb, lwd, 0.1 / paperMm, paperMm, fac, false) { SkipXrefs = true };
                    lens.Seen = e => Seen(r, e, xtr);
                    lens.ReadSpace(xtr, SymbolUtilityServices.GetBlockModelSpaceId(xdb));
                    r.Prims = lens.All();
                    // Fills source and midpoint only where the reader left them empty: text uses
                    // its insertion point, other strokes the middle of their span, e.g.
                    // (0,0)-(10,4) gives (5,2).
                    foreach (var p in r.Prims) if (string.IsNullOrEmpty(p.XSource)) { p.XSource = p.Source; p.XMid = p.Kind == PaperKind.Text ? p.At : new LayPt((p.X0 + p.X1) / 2.0, (p.Y0 + p.Y1) / 2.0); }
                    r.Tags = CalloutPlacer.ReadXrefTags(doc, xdb, xtr);
                    lens.Dispose();
                    xtr.Commit();
                }
            }
            catch (Exception ex)
            {
                // Any failure while reading is noted and yields null for the whole file.
                LandscapeSuite.Core.Fault.Note("SheetXrefs — the work file " + Path.GetFileName(file) + " was not read", ex);
                return null;
            }
            r.Ms = watch.ElapsedMilliseconds;
            HatchTagLog.Line("paper › " + Path.GetFileName(file) + " read through its xref: " + r.Prims.Count + " strokes, " + r.Tags.Count + " tags, " + r.Nested.Count + " xrefs inside, in " + r.Ms + " ms");
            return r;
        }

        static void Seen(Read r, Entity e, Transaction xtr)
        {
            var br = e as BlockReference;
            if (br == null) return;
            BlockTableRecord d = null;
            try { d = xtr.GetObject(br.BlockTableRecord, OpenMode.ForRead) as BlockTableRecord; } catch { d = null; }
            if (d == null) return;

            // An xref block becomes an Inner entry and is not treated as a symbol.
            if (d.IsFromExternalReference)
            {
                var x = new Inner { Name = d.Name ?? "", M = XfOf(br.BlockTransform), Clip = SheetReader.ClipOf(br, xtr) };
                // A resolved xref takes its path from the loaded database's filename, an
                // unresolved one from the block's PathName; any exception marks it unresolved.
                try { x.Resolved = d.XrefStatus == XrefStatus.Resolved; x.Status = d.XrefStatus.ToString(); if (x.Resolved) { var dx = d.GetXrefDatabase(false); x.Path = dx != null ? (dx.Filename ?? d.PathName) : d.PathName; } else x.Path = d.PathName ?? ""; }
                catch { x.Resolved = false; }
                r.Nested.Add(x); return;
            }

            string nm;
            // Other blocks become symbols only when a block id can be read and their extents are
            // available.
            if (!HatchPlacer.TryReadBlockId(br, out nm)) return;
            Extents3d ext;
            if (!SafeExtents.TryGet(br, out ext)) return;
            string h = "";
            try { h = br.Handle.ToString(); } catch { h = ""; }
            // Corners run counterclockwise around the axis-aligned extents, starting from the
            // minimum point.
            r.Symbols.Add(new SymbolRec
            {
                Handle = h, Name = d.Name ?? "", Layer = e.Layer ?? "",
                Corners = new[]
                {
                    new LayPt(ext.MinPoint.X, ext.MinPoint.Y), new LayPt(ext.MaxPoint.X, ext.MinPoint.Y),
                    new LayPt(ext.MaxPoint.X, ext.MaxPoint.Y), new LayPt(ext.MinPoint.X, ext.MaxPoint.Y),
                },
            });
        }

        /// <summary>
        /// Keeps only the x and y parts of the matrix's origin and axes. For example, a 90° turn
        /// moved by (5,0) has x-axis (0,1) and y-axis (-1,0), which gives A=0, C=1, B=-1, D=0,
        /// Tx=5, Ty=0.
        /// </summary>
        public static Xf2 XfOf(Matrix3d m)
        {
            var cs = m.CoordinateSystem3d;
            var o = cs.Origin; var ax = cs.Xaxis; var ay = cs.Yaxis;
            return new Xf2 { A = ax.X, C = ax.Y, B = ay.X, D = ay.Y, Tx = o.X, Ty = o.Y };
        }

        /// <summary>A master that has gone away is said to be gone — the next read starts fresh.</summary>
        public static void Clear() { lock (_cache) { _cache.Clear(); _order.Clear(); } }
    }
}
