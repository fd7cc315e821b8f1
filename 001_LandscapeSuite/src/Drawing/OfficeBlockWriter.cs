using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core;
using LandscapeSuite.Core.TitleBlocks;
using LandscapeSuite.Data;

namespace LandscapeSuite.Drawing
{
    /// <summary>
    /// The office's own title block (the taught one) on a sheet layout: found there as its block,
    /// as an overlay of its drawing, or as the shared frame; its boxes' words written on top of it
    /// as the teaching seats them (TbWrite.Plan), each line carrying LS_TBW with the sheet and box
    /// it is for and the words written, so a box typed over by hand is kept. The plan's signature
    /// and what did not fit are kept with the project for the health rows.
    /// </summary>
    public static class OfficeBlockWriter
    {
        public const string App = "LS_TBW";

        /// <summary>The office block as it stands on one layout, and how its taught boxes map onto
        /// it: a box point (x right, y down from the block's top-left, in mm) lands at
        /// Transform × (Sx0 + x + Dx, STop − y + Dy).</summary>
        public sealed class Found
        {
            public ObjectId Id = ObjectId.Null;
            public string Handle = "";
            public string Name = "";
            /// <summary>An overlay of a drawing rather than a block of this one.</summary>
            public bool Xref;
            /// <summary>The overlay is the project's shared frame.</summary>
            public bool Frame;
            public Matrix3d Transform = Matrix3d.Identity;
            public double Rotation, Scale = 1;
            public double Sx0, STop, Dx, Dy;

            public Point3d At(double x, double y)
            {
                return new Point3d(Sx0 + x + Dx, STop - y + Dy, 0).TransformBy(Transform);
            }
        }

        /// <summary>What one write did on one layout.</summary>
        public sealed class Done
        {
            public string Layout = "";
            public bool NoBlock;
            public int Written, Kept, NoFit;
            public List<string> KeptTags = new List<string>();
            public List<string> Notes = new List<string>();
            public string Sig = "";
        }

        /// <summary>The office block on the layout, or null when it carries none.</summary>
        public static Found Find(Transaction tr, Layout lay, TbTeaching t)
        {
            if (tr == null || lay == null || t == null) return null;
            var space = tr.GetObject(lay.BlockTableRecordId, OpenMode.ForRead) as BlockTableRecord;
            if (space == null) return null;
            Project p = null;
            try { p = Db.GetCurrentProject(); } catch { }
            string frameName = TbFrame.FileName(p != null ? p.Code : "", t);
            TbFrameRecord rec = TbFrame.Record();
            string own = FileOf(t.Source);
            foreach (ObjectId id in space)
            {
                if (id.IsErased) continue;
                var br = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
                if (br == null) continue;
                var btr = tr.GetObject(br.BlockTableRecord, OpenMode.ForRead) as BlockTableRecord;
                if (btr == null) continue;
                Found f = null;
                if (btr.IsFromExternalReference)
                {
                    if (TbFrame.IsOurs(btr.PathName, rec, frameName, Stamp(br), p != null ? p.Id : ""))
                        f = new Found { Xref = true, Frame = true, Sx0 = rec.Sx0, STop = rec.STop, Dx = rec.Dx, Dy = rec.Dy };
                    else if (own.Length > 0 && string.Equals(FileOf(btr.PathName), own, StringComparison.OrdinalIgnoreCase))
                        f = new Found { Xref = true };
                }
                else if (!string.IsNullOrEmpty(t.Block) && string.Equals(br.Name, t.Block, StringComparison.OrdinalIgnoreCase))
                    f = new Found();
                if (f == null) continue;
                f.Id = id; f.Handle = br.Handle.ToString(); f.Name = br.Name;
                f.Transform = br.BlockTransform; f.Rotation = br.Rotation; f.Scale = Math.Abs(br.ScaleFactors.X);
                // Without a frame record, the boxes hang from the block's own top-left corner.
                if (!f.Frame) { double x0, y1; if (TopLeft(tr, btr, out x0, out y1)) { f.Sx0 = x0; f.STop = y1; } }
                return f;
            }
            return null;
        }

        /// <summary>The taught boxes written on the layout's office block for the sheet.</summary>
        public static Done Write(Database db, Transaction tr, Layout lay, TbTeaching t, TbSheetCtx ctx)
        {
            var d = new Done { Layout = lay == null ? "" : lay.LayoutName };
            Found f = Find(tr, lay, t);
            if (f == null) { d.NoBlock = true; return d; }
            // On the shared frame a sheet writes only its own part; the frame carries the rest.
            TbTeaching part = f.Frame ? TbFrame.SheetPart(t, TbFrame.Record().Mark) : t;
            TbWritePlan plan = TbWrite.Plan(part, ctx);
            d.Sig = plan.Sig;
            var space = (BlockTableRecord)tr.GetObject(lay.BlockTableRecordId, OpenMode.ForWrite);
            string owner = ctx != null && ctx.Sheet != null && !string.IsNullOrEmpty(ctx.Sheet.Id) ? ctx.Sheet.Id : "layout:" + d.Layout;
            WriteWords(db, tr, space, f, plan, owner, d);
            if (f.Frame) TitleFrame.Follow(db, tr, f);
            if (ctx != null && ctx.Sheet != null && !string.IsNullOrEmpty(ctx.Sheet.Id))
            {
                try
                {
                    Db.SetSetting(TbWrite.KeySig + ctx.Sheet.Id, plan.Sig + "|" + (ctx.Scale ?? ""));
                    Db.SetSetting(TbWrite.KeyNoFit + ctx.Sheet.Id, TbWrite.NoFitText(plan));
                }
                catch (Exception ex) { Fault.Note("OfficeBlockWriter — the sheet's signature was not kept", ex); }
            }
            return d;
        }

        /// <summary>One write in words, for the command line.</summary>
        public static string Words(Done d)
        {
            if (d == null) return "";
            if (d.NoBlock) return d.Layout + " carries no office block";
            string s = d.Layout + ": the office block, " + d.Written + " box" + (d.Written == 1 ? "" : "es") + " written";
            if (d.Kept > 0) s += " · " + d.Kept + " typed by hand kept (" + string.Join(", ", d.KeptTags.ToArray()) + ")";
            if (d.NoFit > 0) s += " · " + d.NoFit + " not fitting (Health ▸ Make the Title Fit)";
            foreach (string n in d.Notes) s += " · " + n;
            return s;
        }

        /// <summary>The office block put on the layout at its paper's corner — the shared frame as an
        /// overlay when the project shares one, else the taught block (brought in from its drawing
        /// when this drawing lacks it). Null when done, else why not.</summary>
        public static string PutOn(Database db, Transaction tr, Layout lay, TbTeaching t, string path)
        {
            if (db == null || tr == null || lay == null || t == null) return "there is no office block taught";
            double pw, ph, u; Point3d corner;
            TitleBlockWriter.Paper(lay, out pw, out ph, out corner, out u);
            if (!(u > 0)) u = 1;
            string paper = TbTemplate.PaperOf(pw, ph) ?? "";
            if (!string.IsNullOrEmpty(t.Paper) && paper.Length > 0 && !string.Equals(paper, t.Paper, StringComparison.OrdinalIgnoreCase))
                return lay.LayoutName + " is on " + paper + " paper, the office block is " + t.Paper;
            var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            ObjectId def;
            bool frame = TbFrame.Shared();
            if (frame)
            {
                Project p = Db.GetCurrentProject();
                string file = TitleFrame.FilePath(p, t);
                if (file == null) return "the shared frame is not written yet (Sheets ▸ The Title Block ▸ Write the Frame)";
                if (!string.IsNullOrEmpty(path) && string.Equals(Path.GetFullPath(file), Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase))
                    return "the shared frame's own file does not wear itself";
                string name = SheetMakerPlan.Clean(Path.GetFileNameWithoutExtension(file));
                if (bt.Has(name)) def = bt[name];
                else
                {
                    bt.UpgradeOpen();
                    var x = new BlockTableRecord { Name = name, PathName = file, IsFromOverlayReference = true };
                    def = bt.Add(x);
                    tr.AddNewlyCreatedDBObject(x, true);
                    try { db.ReloadXrefs(new ObjectIdCollection { def }); } catch (Exception ex) { Fault.Note("OfficeBlockWriter.PutOn — the frame was not read in", ex); }
                }
            }
            else if (!string.IsNullOrEmpty(t.Block) && bt.Has(t.Block)) def = bt[t.Block];
            else
            {
                if (string.IsNullOrEmpty(t.Source) || !File.Exists(t.Source))
                    return "the office block's drawing " + (string.IsNullOrEmpty(t.Source) ? "" : Path.GetFileName(t.Source) + " ") + "is not found — teach it again from its file";
                using (var side = new Database(false, true))
                {
                    if (t.Source.ToLowerInvariant().EndsWith(".dxf")) WorkingKeep.DxfIn(side, t.Source, "OfficeBlockWriter");
                    else side.ReadDwgFile(t.Source, FileShare.Read, true, "");
                    string name = string.IsNullOrEmpty(t.Block) ? SheetMakerPlan.Clean(Path.GetFileNameWithoutExtension(t.Source)) : t.Block;
                    def = db.Insert(name, side, true);
                }
            }
            var space = (BlockTableRecord)tr.GetObject(lay.BlockTableRecordId, OpenMode.ForWrite);
            var br = new BlockReference(corner, def) { ScaleFactors = new Scale3d(u) };
            br.SetDatabaseDefaults(db);
            try { br.LayerId = LayerState.Ensure(db, tr, ToolLayers.Of(ToolLayers.TitleBlocks), 7); } catch { }
            space.AppendEntity(br);
            tr.AddNewlyCreatedDBObject(br, true);
            if (frame) TitleFrame.Laid(db, tr, br);
            return null;
        }

        // ---------------------------------------------------------------- the words

        /// <summary>Each box of the plan written as its lines, in place of what it last wrote for
        /// this owner; a box whose words were typed over by hand is left as it is.</summary>
        internal static void WriteWords(Database db, Transaction tr, BlockTableRecord space, Found f, TbWritePlan plan, string owner, Done d)
        {
            // What this owner wrote before, by box.
            var before = new Dictionary<string, List<DBText>>(StringComparer.Ordinal);
            foreach (ObjectId id in space)
            {
                if (id.IsErased) continue;
                var tx = tr.GetObject(id, OpenMode.ForRead) as DBText;
                if (tx == null || Word(tx, "O:") != owner) continue;
                string box = Word(tx, "B:") ?? "";
                List<DBText> l;
                if (!before.TryGetValue(box, out l)) before[box] = l = new List<DBText>();
                l.Add(tx);
            }
            BlockPlacer.EnsureApp(db, tr, App);
            ObjectId layer = ObjectId.Null;
            try { layer = LayerState.Ensure(db, tr, ToolLayers.Of(ToolLayers.TitleBlocks), 7); } catch { }
            var styles = (TextStyleTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForRead);
            ObjectId plain = TitleBlockWriter.EnsureStyle(db, tr, "Arial");
            foreach (TbWriteBox wb in plan.Boxes)
            {
                if (wb == null || wb.Box == null) continue;
                List<DBText> old;
                before.TryGetValue(wb.Box.Id ?? "", out old);
                if (old != null && old.Any(o => (o.TextString ?? "") != (Word(o, "W:") ?? "")))
                {
                    d.Kept++;
                    d.KeptTags.Add(wb.Box.Name ?? wb.Box.Id);
                    continue;
                }
                if (old != null) foreach (DBText o in old) { o.UpgradeOpen(); o.Erase(); }
                if (wb.Lines.Count == 0) continue;
                foreach (TbWriteLine ln in wb.Lines)
                {
                    if (string.IsNullOrEmpty(ln.Text)) continue;
                    var tx = new DBText();
                    tx.SetDatabaseDefaults(db);
                    tx.TextString = ln.Text;
                    tx.Height = (ln.Height > 0 ? ln.Height : 2.5) * f.Scale;
                    tx.WidthFactor = ln.Width > 0 ? ln.Width : 1.0;
                    tx.Rotation = f.Rotation;
                    tx.TextStyleId = !string.IsNullOrEmpty(ln.Style) && styles.Has(ln.Style) ? styles[ln.Style] : plain;
                    Point3d at = f.At(ln.X, ln.Y);
                    tx.Justify = ln.Just == 1 ? AttachmentPoint.MiddleCenter : ln.Just == 2 ? AttachmentPoint.MiddleRight : AttachmentPoint.MiddleLeft;
                    tx.Position = at;
                    tx.AlignmentPoint = at;
                    if (!layer.IsNull) tx.LayerId = layer;
                    space.AppendEntity(tx);
                    tr.AddNewlyCreatedDBObject(tx, true);
                    tx.XData = new ResultBuffer(
                        new TypedValue((int)DxfCode.ExtendedDataRegAppName, App),
                        new TypedValue((int)DxfCode.ExtendedDataAsciiString, "O:" + owner),
                        new TypedValue((int)DxfCode.ExtendedDataAsciiString, "B:" + (wb.Box.Id ?? "")),
                        new TypedValue((int)DxfCode.ExtendedDataAsciiString, "W:" + ln.Text));
                }
                d.Written++;
                if (!wb.Fits) d.NoFit++;
                if (!string.IsNullOrEmpty(wb.Note) && !d.Notes.Contains(wb.Note)) d.Notes.Add(wb.Note);
            }
        }

        private static string Word(DBObject o, string mark)
        {
            try
            {
                using (ResultBuffer rb = o.GetXDataForApplication(App))
                {
                    if (rb == null) return null;
                    foreach (TypedValue tv in rb)
                    {
                        string s = tv.Value as string;
                        if (s != null && s.StartsWith(mark, StringComparison.Ordinal)) return s.Substring(mark.Length);
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>The frame's register entry on a reference (its LS_TBFRAME strings), or null.</summary>
        private static string[] Stamp(BlockReference br)
        {
            try
            {
                using (ResultBuffer rb = br.GetXDataForApplication(TbFrame.App))
                {
                    if (rb == null) return null;
                    var l = new List<string>();
                    foreach (TypedValue tv in rb) if (tv.TypeCode == (short)DxfCode.ExtendedDataAsciiString) l.Add(tv.Value as string ?? "");
                    return l.ToArray();
                }
            }
            catch { return null; }
        }

        /// <summary>The left edge and the top of what a block holds.</summary>
        internal static bool TopLeft(Transaction tr, BlockTableRecord btr, out double x0, out double y1)
        {
            x0 = 0; y1 = 0;
            bool any = false;
            foreach (ObjectId id in btr)
            {
                try
                {
                    var e = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    if (e == null || e is AttributeDefinition) continue;
                    Extents3d x = e.GeometricExtents;
                    if (!any) { x0 = x.MinPoint.X; y1 = x.MaxPoint.Y; any = true; }
                    else { x0 = Math.Min(x0, x.MinPoint.X); y1 = Math.Max(y1, x.MaxPoint.Y); }
                }
                catch { }
            }
            return any;
        }

        private static string FileOf(string path)
        {
            try { return Path.GetFileName((path ?? "").Trim().Replace('/', '\\')) ?? ""; }
            catch { return ""; }
        }
    }
}
