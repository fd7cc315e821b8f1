/*
 * Finds the stamped tables in a drawing and lets callers rewrite, read, select or zoom to them by
 * handle. Update erases each listed table and draws a replacement in the same owner block and on
 * the same layer, then moves and reorients it to the old table's position, direction and normal,
 * all inside the one document transaction that the bridge supplies. Scan and ReadOne work under a
 * read lock and pack each table's stamp, image, cells, layer, space, paper scale and grid geometry
 * into Read records. Select and ZoomTo resolve the handle with TryId and switch layouts with Bring
 * before they grip the table or fit the view.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Internal;
using Autodesk.AutoCAD.Runtime;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Tables;

namespace LandscapeSuite.Drawing
{
    // B.1 UPDATE — one pass. The table is redrawn where it was born.
    //   · each entity keeps the layer it was put on (LayerId)
    //   · each entity keeps its space (Layout N / Model)
    //   · each entity keeps its place — position, direction and normal
    //   · old and new in one transaction · one undo (LSTABLEUPDATE)
    public static class TablePlacer
    {
        /// <summary>
        /// One table to rewrite: Handle is the hex handle string resolved by TryId, Sheet supplies
        /// the new content and the title reported back, and Spec goes into the stamp.
        /// </summary>
        public sealed class UpdateItem
        {
            public string Handle;
            public TableSpec Spec;
            public TableSheet Sheet;
        }

        /// <summary>
        /// Update's result: Handles and Names grow in step, one entry per table actually redrawn,
        /// and Space stays "Model" unless at least one table was redrawn.
        /// </summary>
        public sealed class Outcome
        {
            public bool Done, Cancelled;
            public int At, Of;
            public string Error;
            public string Space                      = "Model";
            public List<string> Handles             = new List<string>();
            public List<string> Names               = new List<string>();
        }

        public static Outcome Update(List<UpdateItem> items)
        {
            // Of counts every requested item, including those later skipped, so Of minus
            // Handles.Count is the number of tables that were not found or were already erased.
            var o = new Outcome { Of = items == null ? 0 : items.Count };
            if (items == null || items.Count == 0) return o;
            bool done = CommandBridge.RunInDocument(delegate(Document doc, Transaction tr)
            {
                Database db = doc.Database;
                foreach (UpdateItem item in items)
                {
                    ObjectId id;
                    // An item whose handle no longer resolves is skipped silently and adds nothing
                    // to Handles or Names.
                    if (!TryId(db, item.Handle, out id)) continue;
                    var t = tr.GetObject(id, OpenMode.ForWrite) as Table;
                    if (t == null || t.IsErased) continue;
                    // The owner block is opened for write so the replacement goes into the same
                    // block record, which keeps it in the same layout or in model space.
                    var owner = (BlockTableRecord)tr.GetObject(t.OwnerId, OpenMode.ForWrite);

                    // it is still in the layout it was written into — keep that
                    Point3d pos       = t.Position;
                    // These values are read before the erase so the replacement can be put back
                    // with the same point, orientation and layer.
                    Vector3d xdir     = t.Direction;
                    Vector3d normal   = t.Normal;
                    ObjectId layer    = t.LayerId;

                    t.Erase();                               // the old copy, inside this transaction
                    Table fresh = TableInserter.Draw(item.Sheet, db, tr, owner, layer);
                    // Moves the fresh table by the vector from the origin to the old position; an
                    // old position of (100,50,0) shifts it by (100,50,0) before ReorientLike is
                    // given that same point.
                    fresh.TransformBy(Matrix3d.Displacement(pos - Point3d.Origin));
                    TableInserter.ReorientLike(fresh, pos, xdir, normal);
                    // The stamp carries the spec, the sheet's image and the command name.
                    TableInserter.Stamp(fresh, tr, db, item.Spec, item.Sheet.Image(), "LSTABLEUPDATE");
                    o.Handles.Add(fresh.Handle.ToString());
                    o.Names.Add(item.Sheet.Title);
                    // This is overwritten on every pass, so with several tables it names the space
                    // of the last one redrawn.
                    o.Space = TableInserter.SpaceName(tr, owner);
                }
                if (o.Handles.Count > 0)
                    doc.Editor.WriteMessage("\n" + Brand.LinePrefix + " {0}: {1} — each kept its layer, space, place and look; one undo.\n",
                        "LSTABLEUPDATE", string.Join(", ", o.Names.ToArray()));
            });
            // Done needs both the bridge's success and at least one redrawn table, so a run where
            // no handle resolved returns Done false with Error left null.
            o.Done = done && o.Handles.Count > 0;
            // Error is set only when the bridge itself reports failure.
            if (!done) o.Error = "the tables could not be updated — see the fault log";
            return o;
        }

        // a handle may live in any layout — the UPDATE addressed it by the document only
        public static bool TryId(Database db, string handle, out ObjectId id)
        {
            id = ObjectId.Null;
            try
            {
                long n;
                // Handles are read as hexadecimal, so "2A3F" becomes 10815; a null handle or one
                // with a non-hex character fails the parse and returns false.
                if (!long.TryParse(handle ?? "", NumberStyles.HexNumber, Inv, out n)) return false;
                // The id counts only when the database knows the handle and the id is neither null
                // nor erased; any exception thrown during the lookup also yields false.
                return db.TryGetObjectId(new Handle(n), out id) && !id.IsNull && !id.IsErased;
            }
            catch { return false; }
        }

        // ── reads — the tables on the sheet, wherever they sit ──────────────
        public sealed class Read
        {
            public string Handle;
            public TableInserter.Stamped Stamp;
            public TableImage Image;
            /// <summary>
            /// Indexed [row, col]; CellOf reads it with bounds checks.
            /// </summary>
            public string[,] Cells;
            public string Layer = "";
            public string Space = "Model";
            public double TextUnits;
            /// <summary>
            /// Stays 1 unless the scan supplies a scale.
            /// </summary>
            public double UnitsPerMm            = 1;
            /// <summary>
            /// Only ReadOne fills this; records from ScanDb keep the empty default.
            /// </summary>
            public string Ctb                   = "";
            public Geom Grid;
        }

        // a table's own grid, for SIZES' extents tags
        public sealed class Geom
        {
            public Point3d Pos;
            /// <summary>
            /// World X and Y are the defaults, which GeomOf keeps when it cannot work out the
            /// table's own axes.
            /// </summary>
            public Vector3d X = Vector3d.XAxis, Up = Vector3d.YAxis;
            public readonly List<double> ColW = new List<double>();
            public readonly List<double> RowH = new List<double>();
            /// <summary>
            /// W and H are summed afresh from the lists on each access.
            /// </summary>
            public double W { get { double s = 0; foreach (double v in ColW) s += v; return s; } }
            public double H { get { double s = 0; foreach (double v in RowH) s += v; return s; } }
            public Point3d At(double across, double down)
            {
                // across and down are fractions of the width and height, measured from Pos along X
                // and downward against Up; with column widths 30 and 20 and row heights 5, 5 and
                // 10, At(0.5, 1) is Pos + 25·X − 20·Up.
                return Pos + X * (W * across) - Up * (H * down);
            }
        }
        /// <summary>
        /// Cached so ScanDb and ReadOne can filter ids by class without opening each object.
        /// </summary>
        static readonly RXClass TableClass = RXObject.GetClass(typeof(Table));
        static readonly CultureInfo Inv    = CultureInfo.InvariantCulture;

        // every stamped table on the sheet — model and every paper layout
        public static List<Read> Scan(Document doc)
        {
            var results = new List<Read>();
            if (doc == null) return results;
            try
            {
                // If ScanDb throws, the fault is logged and the empty list created above is
                // returned rather than a partial one.
                using (UndoGroup.ReadLock(doc))
                using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                {
                    results = ScanDb(doc.Database, tr);
                    tr.Commit();
                }
            }
            catch (System.Exception ex) { Fault.Note("TablePlacer.Scan — the placed tables were not read", ex); }
            return results;
        }

        public static List<Read> ScanDb(Database db, Transaction tr)
        {
            var results = new List<Read>();
            // Walks every layout, model included, and scans the block record behind each one.
            var lays = (DBDictionary)tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead);
            foreach (DBDictionaryEntry e in lays)
            {
                Layout lay;
                // A layout or block record that cannot be opened is skipped, and the scan goes on
                // to the next.
                try { lay = tr.GetObject(e.Value, OpenMode.ForRead) as Layout; }
                catch { continue; }
                if (lay == null) continue;
                BlockTableRecord owner;
                try { owner = (BlockTableRecord)tr.GetObject(lay.BlockTableRecordId, OpenMode.ForRead); }
                catch { continue; }
                string space = TableInserter.SpaceName(tr, owner);
                // the paper space's scale, counted the same way for every table in it
                double perMm = TableInserter.UnitsPerPaperMm(db, tr, owner);
                foreach (ObjectId id in owner)
                {
                    try
                    {
                        // The class check runs on the id, so objects that are not tables are never
                        // opened.
                        if (id.IsErased || !id.ObjectClass.IsDerivedFrom(TableClass)) continue;
                        var t = tr.GetObject(id, OpenMode.ForRead) as Table;
                        if (t == null) continue;
                        TableInserter.Stamped s = TableInserter.ReadStamp(t);
                        // Tables without a stamp are left out of the results.
                        if (s == null) continue;
                        string layer = "";
                        // If the layer cannot be read, the name stays empty and the table is still
                        // listed.
                        try { layer = ((LayerTableRecord)tr.GetObject(t.LayerId, OpenMode.ForRead)).Name; }
                        catch { }
                        results.Add(new Read
                        {
                            Handle      = t.Handle.ToString(),
                            Stamp       = s,
                            Image       = TableInserter.ReadImage(t, tr),
                            Cells       = TableInserter.ReadCells(t),
                            Layer       = layer,
                            Space       = space,
                            TextUnits   = TableInserter.TextHeightUnits(t, tr),
                            UnitsPerMm  = perMm,
                            Grid        = GeomOf(t)
                        });
                    }
                    catch (System.Exception ex) { Fault.Note("TablePlacer.ScanDb — one table was not read", ex); }
                }
            }
            return results;
        }

        // a table's own grid, for SIZES' extents tags
        public static Geom GeomOf(Table t)
        {
            var g = new Geom { Pos = t.Position };
            try
            {
                // A zero-length direction or normal falls back to world X or Z, so the axes are
                // always unit vectors.
                Vector3d x = t.Direction.Length < 1e-9 ? Vector3d.XAxis : t.Direction.GetNormal();
                Vector3d n = t.Normal.Length < 1e-9 ? Vector3d.ZAxis : t.Normal.GetNormal();
                // Up is the normal crossed with X; a normal of Z and a direction of X give Y.
                Vector3d u = n.CrossProduct(x);
                g.X  = x;
                g.Up = u.Length < 1e-9 ? Vector3d.YAxis : u.GetNormal();
                // If reading columns or rows throws, the catch returns the grid with Pos, any axes
                // already set and the widths gathered so far.
                for (int i = 0; i < t.Columns.Count; i++) g.ColW.Add(t.Columns[i].Width);
                for (int i = 0; i < t.Rows.Count; i++)    g.RowH.Add(t.Rows[i].Height);
            }
            catch { }
            return g;
        }

        /// <summary>
        /// The geom output is the same object as the returned Read's Grid; both come back null when
        /// the id is not a stamped table or when any step fails.
        /// </summary>
        public static Read ReadOne(Document doc, ObjectId id, out Geom geom)
        {
            geom = null;
            if (doc == null || id.IsNull || id.IsErased) return null;
            Read r = null;
            Geom g = null;
            try
            {
                // Checked on the id before the read lock and transaction are opened.
                if (!id.ObjectClass.IsDerivedFrom(TableClass)) return null;
                using (UndoGroup.ReadLock(doc))
                using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                {
                    var t = tr.GetObject(id, OpenMode.ForRead) as Table;
                    TableInserter.Stamped s = t == null ? null : TableInserter.ReadStamp(t);
                    if (s != null)
                    {
                        var owner = tr.GetObject(t.OwnerId, OpenMode.ForRead) as BlockTableRecord;
                        string layer = "";
                        try { layer = ((LayerTableRecord)tr.GetObject(t.LayerId, OpenMode.ForRead)).Name; }
                        catch { }
                        r = new Read
                        {
                            Handle     = t.Handle.ToString(),
                            Stamp      = s,
                            Image      = TableInserter.ReadImage(t, tr),
                            Cells      = TableInserter.ReadCells(t),
                            Layer      = layer,
                            Space      = TableInserter.SpaceName(tr, owner),
                            TextUnits  = TableInserter.TextHeightUnits(t, tr),
                            UnitsPerMm = TableInserter.UnitsPerPaperMm(doc.Database, tr, owner),
                            Ctb        = TableInserter.CtbOf(tr, owner)
                        };
                        g = GeomOf(t);
                        r.Grid = g;
                    }
                    tr.Commit();
                }
            }
            catch (System.Exception ex) { Fault.Note("TablePlacer.ReadOne", ex); r = null; g = null; }
            geom = g;
            return r;
        }

        // ── cells — the schedule put back together, after the labels are read further ──
        public static string CellOf(Read r, int row, int col)
        {
            // Returns null for a missing read, missing cells or an index outside the grid, instead
            // of throwing.
            if (r == null || r.Cells == null) return null;
            if (row < 0 || col < 0 || row >= r.Cells.GetLength(0) || col >= r.Cells.GetLength(1)) return null;
            return r.Cells[row, col];
        }

        // the resolved settings live in the stamp, not in any cell — this rebuilds the image
        // from the grid as it now stands, against the keys and heads the drawing was made with
        public static TableImage ImageFromCells(Read r, List<string> keys, List<string> heads)
        {
            // The title comes from cell (0,0), or is empty when that cell is missing.
            var img = new TableImage { Title = CellOf(r, 0, 0) ?? "" };
            img.ColKeys.AddRange(keys);
            img.ColHeads.AddRange(heads);
            // With no cells, the image holds only the title, keys and heads.
            if (r == null || r.Cells == null) return img;
            int rn = r.Cells.GetLength(0), cn = r.Cells.GetLength(1);
            int codeKey = keys.IndexOf("code");
            // Rows 0 and 1 are not turned into image rows; row 0 only gives the title.
            for (int i = 2; i < rn; i++)
            {
                var line = new List<string>();
                bool bodyHasText = false;
                for (int j = 0; j < keys.Count; j++)
                {
                    // Key positions beyond the table's columns read as empty, so every line has
                    // exactly keys.Count cells.
                    string v = j < cn ? TableRules.PlainText(r.Cells[i, j]) : "";
                    line.Add(v);
                    // Column 0 is left out of this check, so only text in the later columns marks
                    // a data row.
                    if (j > 0 && v.Length > 0) bodyHasText = true;
                }
                // A row whose text sits only in column 0 becomes a section bar keyed by that text;
                // with a single key there is no later column, so every row counts as data.
                if (!bodyHasText && keys.Count > 1)
                {
                    // a full-width section bar
                    img.Rows.Add(new ImageRow { Kind = 's', Key = line.Count > 0 ? line[0] : "", Cells = line });
                    continue;
                }
                string code = codeKey >= 0 && codeKey < line.Count ? line[codeKey] : "";
                // When the code cell is empty or a dash, the first non-empty cell becomes the key;
                // a row whose only text is in column 0 never reaches here, so such fallbacks take
                // cells after it.
                if (code.Length == 0 || code == "—")
                {
                    foreach (string v in line) if (v.Length > 0) { code = v; break; }
                }
                img.Rows.Add(new ImageRow { Kind = 'd', Key = code, Cells = line });
            }
            return img;
        }

        // ── select — bring the layout to the front, then leave the handle on the implied grip ──
        public static bool Select(Document doc, string handle, string space)
        {
            if (doc == null) return false;
            try
            {
                ObjectId id;
                if (!TryId(doc.Database, handle, out id)) return false;
                // Bring returns false when no switch was needed or the switch failed, and in that
                // case the grip is set at once.
                if (!Bring(space))
                {
                    Grip(doc, id);
                    return true;
                }
                // a layout switch is a step behind — the grip waits for it to settle
                EventHandler h = null;
                // The handler removes itself first, so it runs on one idle event only, and it
                // skips the grip if another document has become active meanwhile.
                h = delegate(object s, EventArgs a)
                {
                    try { Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= h; } catch { }
                    try
                    {
                        if (!Object.ReferenceEquals(
                                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument, doc))
                            return;
                        Grip(doc, id);
                    }
                    catch (System.Exception ex) { Fault.Note("TablePlacer.Select — after the layout switch", ex); }
                };
                Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += h;
                // Returns true before the grip is set; the grip itself only happens on the next
                // idle event.
                return true;
            }
            catch (System.Exception ex) { Fault.Note("TablePlacer.Select", ex); return false; }
        }

        static void Grip(Document doc, ObjectId id)
        {
            // The implied selection is set under the read lock.
            using (UndoGroup.ReadLock(doc))
                doc.Editor.SetImpliedSelection(new[] { id });
            // give the drawing view the focus back; if the host refuses, the grip stays
            try { Utils.SetFocusToDwgView(); } catch { }
        }

        public static bool ZoomTo(Document doc, string handle, string space)
        {
            if (doc == null) return false;
            try
            {
                // The switch result is ignored here; the zoom goes ahead in whichever layout is
                // then current.
                Bring(space);
                ObjectId id;
                if (!TryId(doc.Database, handle, out id)) return false;
                var corners = new List<Point3d>();
                using (UndoGroup.ReadLock(doc))
                using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                {
                    var t = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    Extents3d ext;
                    if (t != null && SafeExtents.TryGet(t, out ext))
                    {
                        corners.Add(ext.MinPoint);
                        corners.Add(ext.MaxPoint);
                        // The four corners of the extents' XY rectangle, all at the minimum Z.
                        corners.Add(new Point3d(ext.MinPoint.X, ext.MaxPoint.Y, ext.MinPoint.Z));
                        corners.Add(new Point3d(ext.MaxPoint.X, ext.MinPoint.Y, ext.MinPoint.Z));
                    }
                    tr.Commit();
                }
                // A table whose extents cannot be read gives false and leaves the view unchanged.
                if (corners.Count == 0) return false;
                // the same fit the callouts use
                CalloutPlacer.FitViewTo(doc, corners);
                try { Utils.SetFocusToDwgView(); } catch { }
                return true;
            }
            catch (System.Exception ex) { Fault.Note("TablePlacer.ZoomTo", ex); return false; }
        }

        static bool Bring(string space)
        {
            try
            {
                // Maps a space name to a layout name: null, empty or "Model" gives "Model", and
                // "Layout Sheet1" drops its 7-character prefix to give "Sheet1".
                string want = string.IsNullOrEmpty(space) || space == "Model" ? "Model"
                    : space.StartsWith("Layout ", StringComparison.Ordinal) ? space.Substring(7) : space;
                // The name compare ignores case, so a layout that is already current causes no
                // switch.
                if (!string.Equals(LayoutManager.Current.CurrentLayout, want, StringComparison.OrdinalIgnoreCase))
                {
                    LayoutManager.Current.CurrentLayout = want;
                    // True means a switch was requested; when no switch is needed or it throws,
                    // the method returns false.
                    return true;
                }
            }
            catch { }
            return false;
        }
    }
}
