using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using LandscapeSuite.Core;
using LandscapeSuite.Core.TitleBlocks;

namespace LandscapeSuite.Drawing
{
    /// <summary>
    /// The project's title block written on a paper layout: the template laid out on the
    /// layout's paper (TbReflow), drawn once per template, paper and part count as a block
    /// definition (TbDraw; named by TbFollow.BlockName), one reference of it at the paper's corner
    /// carrying LS_TB XData, and its cells filled from the sheet (TbValues). A cell whose words
    /// differ from what was last written there was typed by hand and is kept unless the source is
    /// taken.
    /// </summary>
    public static class TitleBlockWriter
    {
        /// <summary>What one write did on one layout.</summary>
        public sealed class Done
        {
            public string Layout = "";
            public string Paper = "";
            public int Written;
            public int Kept;
            public List<string> KeptTags = new List<string>();
            public List<string> Notes = new List<string>();
        }

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>The suite's text style for a font ("LS-Arial"), made when missing: TrueType,
        /// no fixed height, width one.</summary>
        public static ObjectId EnsureStyle(Database db, Transaction tr, string font)
        {
            string f = string.IsNullOrWhiteSpace(font) ? "Arial" : font.Trim();
            string name = "LS-" + TbFollow.Clean(f).Replace(' ', '_');
            var table = (TextStyleTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForRead);
            if (table.Has(name)) return table[name];
            table.UpgradeOpen();
            var rec = new TextStyleTableRecord { Name = name, TextSize = 0, XScale = 1 };
            try { rec.Font = new FontDescriptor(f, false, false, 0, 34); }
            catch { rec.FileName = "arial.ttf"; }
            ObjectId id = table.Add(rec);
            tr.AddNewlyCreatedDBObject(rec, true);
            return id;
        }

        /// <summary>
        /// The layout's paper: its size in mm as it lies (turned with the plot), the paper's
        /// lower-left corner in the layout's own coordinates, and the layout's units per paper mm.
        /// </summary>
        public static void Paper(Layout lay, out double pw, out double ph, out Point3d corner, out double u)
        {
            pw = 0; ph = 0; corner = Point3d.Origin; u = 1;
            if (lay == null) return;
            try
            {
                Point2d size = lay.PlotPaperSize;
                bool turned = lay.PlotRotation == PlotRotation.Degrees090 || lay.PlotRotation == PlotRotation.Degrees270;
                pw = turned ? size.Y : size.X;
                ph = turned ? size.X : size.Y;
                u = lay.PlotPaperUnits == PlotPaperUnit.Inches ? 1.0 / 25.4 : 1.0;
                // The paper's corner sits below and left of the printable area's origin by the
                // margins, shifted by the plot origin.
                Extents2d m = lay.PlotPaperMargins;
                double mx = turned ? m.MinPoint.Y : m.MinPoint.X, my = turned ? m.MinPoint.X : m.MinPoint.Y;
                corner = new Point3d((-mx - lay.PlotOrigin.X) * u, (-my - lay.PlotOrigin.Y) * u, 0);
            }
            catch (Exception ex) { Fault.Note("TitleBlockWriter.Paper — " + SafeName(lay), ex); }
        }

        /// <summary>
        /// The layout's scale as a title block prints it: "1:200" from its largest viewport;
        /// "mixed" when its viewports show the drawing at more than one scale; "NTS" with none.
        /// <paramref name="twist"/> is that viewport's twist, in degrees.
        /// </summary>
        public static string ScaleOf(Transaction tr, Database db, Layout lay, out double twist)
        {
            twist = 0;
            if (tr == null || lay == null) return "NTS";
            double mmPerModel = 1;
            try { mmPerModel = ThumbnailService.MmPerUnitOf(db); } catch { }
            if (!(mmPerModel > 0)) mmPerModel = 1;
            double pw, ph, u; Point3d c;
            Paper(lay, out pw, out ph, out c, out u);
            double mmPerPaper = u > 0 ? 1.0 / u : 1.0;
            var dens = new List<double>();
            double best = -1, bestDen = 0, bestTwist = 0;
            ObjectIdCollection vps;
            try { vps = lay.GetViewports(); } catch { vps = null; }
            if (vps != null)
                for (int i = 1; i < vps.Count; i++)   // 0 is the layout's own paper viewport
                {
                    var vp = tr.GetObject(vps[i], OpenMode.ForRead) as Viewport;
                    if (vp == null || vp.IsErased || !vp.On || !(vp.CustomScale > 0)) continue;
                    double den = mmPerModel / (vp.CustomScale * mmPerPaper);
                    den = Math.Round(den, 2);
                    if (!dens.Any(d => Math.Abs(d - den) < 1e-6 * Math.Max(1, den))) dens.Add(den);
                    double area = vp.Width * vp.Height;
                    if (area > best) { best = area; bestDen = den; bestTwist = vp.TwistAngle; }
                }
            if (dens.Count == 0) return "NTS";
            twist = bestTwist * 180.0 / Math.PI;
            if (dens.Count > 1) return "mixed";
            return "1:" + bestDen.ToString("0.##", Inv);
        }

        public static Done Write(Document doc, Transaction tr, Layout lay, TbTemplate t, TbSheetCtx ctx, bool takeSource)
        {
            return Write(doc == null ? null : doc.Database, tr, lay, t, ctx, takeSource);
        }

        /// <summary>The template written on the layout; the layout must be a paper layout.</summary>
        public static Done Write(Database db, Transaction tr, Layout lay, TbTemplate t, TbSheetCtx ctx, bool takeSource)
        {
            var done = new Done { Layout = lay == null ? "" : lay.LayoutName };
            if (db == null || tr == null || lay == null || t == null) { done.Notes.Add("nothing to write on"); return done; }

            double pw, ph, u; Point3d corner;
            Paper(lay, out pw, out ph, out corner, out u);
            if (!(pw > 0) || !(ph > 0)) TbTemplate.PaperSize(t.Paper, out pw, out ph);
            if (!(u > 0)) u = 1;
            done.Paper = TbFollow.PaperWords(t, pw, ph);

            int parts = 1;
            try { parts = TbValues.ConventionParts(ctx != null && ctx.Ctx != null ? ctx.Ctx.Nm : SheetSet.LoadNaming()); } catch { parts = 1; }
            TbLaid laid = TbReflow.Lay(t, pw, ph);
            done.Notes.AddRange(laid.Notes);
            string sig;
            string blockName = TbFollow.BlockName(t, done.Paper, parts, out sig);
            ObjectId defId = EnsureDefinition(db, tr, t, laid, parts, blockName);

            // What stands on the layout now: ours under another name goes, ours under this name is
            // written again in place.
            var space = (BlockTableRecord)tr.GetObject(lay.BlockTableRecordId, OpenMode.ForWrite);
            List<TbOnSheet> onSheet = TbDwg.OnLayout(tr, lay);
            TbOnSheet was = onSheet.FirstOrDefault(o => string.Equals(o.BlockName, blockName, StringComparison.OrdinalIgnoreCase))
                            ?? onSheet.FirstOrDefault();
            BlockReference br = null;
            foreach (TbOnSheet o in onSheet)
            {
                BlockReference r = ByHandle(db, tr, o.Handle);
                if (r == null) continue;
                if (br == null && string.Equals(o.BlockName, blockName, StringComparison.OrdinalIgnoreCase)) { br = r; continue; }
                // Another of ours on the same paper: the old block is taken off for the new one.
                r.UpgradeOpen();
                foreach (ObjectId aid in r.AttributeCollection) { try { tr.GetObject(aid, OpenMode.ForWrite).Erase(); } catch { } }
                r.Erase();
            }
            if (br == null)
            {
                br = new BlockReference(corner, defId) { ScaleFactors = new Scale3d(u) };
                br.SetDatabaseDefaults(db);
                try { br.LayerId = LayerState.Ensure(db, tr, ToolLayers.Of(ToolLayers.TitleBlocks), 7); } catch { }
                space.AppendEntity(br);
                tr.AddNewlyCreatedDBObject(br, true);
            }
            else br.UpgradeOpen();

            // The cells.
            Dictionary<string, string> values = TbValues.For(t, ctx);
            var defn = (BlockTableRecord)tr.GetObject(defId, OpenMode.ForRead);
            var refs = new Dictionary<string, AttributeReference>(StringComparer.OrdinalIgnoreCase);
            foreach (ObjectId aid in br.AttributeCollection)
            {
                var ar = tr.GetObject(aid, OpenMode.ForWrite) as AttributeReference;
                if (ar != null && !ar.IsErased) refs[ar.Tag ?? ""] = ar;
            }
            var written = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (ObjectId id in defn)
            {
                var ad = tr.GetObject(id, OpenMode.ForRead) as AttributeDefinition;
                if (ad == null || ad.Constant) continue;
                string tag = ad.Tag ?? "";
                string want;
                if (!values.TryGetValue(tag, out want)) want = "";
                AttributeReference ar;
                string now, last;
                if (refs.TryGetValue(tag, out ar)) now = TextOf(ar);
                else
                {
                    ar = new AttributeReference();
                    ar.SetAttributeFromBlock(ad, br.BlockTransform);
                    br.AttributeCollection.AppendAttribute(ar);
                    tr.AddNewlyCreatedDBObject(ar, true);
                    // A block taken off for this one hands on what its cell read.
                    if (was == null || !was.Values.TryGetValue(tag, out now)) now = "";
                }
                // A cell typed by hand since the last write stays, unless the source is taken.
                if (!takeSource && was != null && was.Written.TryGetValue(tag, out last)
                    && !string.Equals(now, last, StringComparison.Ordinal) && now.Length > 0)
                {
                    SetText(ar, now);
                    done.Kept++;
                    done.KeptTags.Add(tag);
                    written[tag] = last;
                    continue;
                }
                SetText(ar, want);
                written[tag] = want;
                done.Written++;
            }

            // What was written, so the next write can tell a hand's edit; and whose block this is.
            Remember(tr, br, written);
            BlockPlacer.EnsureApp(db, tr, TbDwg.App);
            br.XData = new ResultBuffer(
                new TypedValue((int)DxfCode.ExtendedDataRegAppName, TbDwg.App),
                new TypedValue((int)DxfCode.ExtendedDataAsciiString, t.Id ?? ""),
                new TypedValue((int)DxfCode.ExtendedDataAsciiString, ctx != null && ctx.Sheet != null ? ctx.Sheet.Id ?? "" : ""),
                new TypedValue((int)DxfCode.ExtendedDataAsciiString, sig ?? ""));
            return done;
        }

        // ---------------------------------------------------------------- the definition

        /// <summary>The block for this template on this paper, drawn in paper mm from the paper's
        /// corner: the grid's lines, the fixed words and one attribute per cell.</summary>
        private static ObjectId EnsureDefinition(Database db, Transaction tr, TbTemplate t, TbLaid laid, int parts, string name)
        {
            var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            if (bt.Has(name)) return bt[name];
            TbDrawing dw = TbDraw.Of(t, laid, parts);
            ObjectId style = EnsureStyle(db, tr, t.Font);
            bt.UpgradeOpen();
            var btr = new BlockTableRecord { Name = name, Origin = Point3d.Origin, Comments = "Landscape Suite — title block " + (t.Name ?? "") + " · " + laid.Paper };
            ObjectId id = bt.Add(btr);
            tr.AddNewlyCreatedDBObject(btr, true);

            foreach (TbLine l in dw.Lines)
            {
                var ln = new Line(new Point3d(l.X1, l.Y1, 0), new Point3d(l.X2, l.Y2, 0));
                Ink(ln, l.Frame ? t.FrameMm : t.LineMm);
                Add(tr, btr, ln);
            }
            foreach (TbWord w in dw.Words)
            {
                var tx = new DBText { TextString = w.Text ?? "", Height = w.H > 0 ? w.H : 2.5, TextStyleId = style };
                Place(tx, w.X, w.Y, w.Just);
                Ink(tx, -1);
                Add(tr, btr, tx);
            }
            var tags = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (TbAttrPlace a in dw.Attrs)
            {
                if (a.Field == null || string.IsNullOrEmpty(a.Field.Tag) || !tags.Add(a.Field.Tag)) continue;
                var ad = new AttributeDefinition(new Point3d(a.X, a.Y, 0), "", a.Field.Tag, a.Field.Prompt ?? a.Field.Tag, style)
                { Height = a.H > 0 ? a.H : 2.5, LockPositionInBlock = true };
                if (a.Field.Multi)
                {
                    var mt = new MText { Contents = "", TextHeight = ad.Height, Width = Math.Max(1, a.Width), Location = new Point3d(a.X, a.Y + ad.Height, 0), TextStyleId = style };
                    ad.MTextAttributeDefinition = mt;
                }
                else Place(ad, a.X, a.Y, a.Just);
                Ink(ad, -1);
                Add(tr, btr, ad);
            }
            return id;
        }

        private static void Place(DBText tx, double x, double y, string just)
        {
            var at = new Point3d(x, y, 0);
            tx.Position = at;
            if (just == "C") { tx.HorizontalMode = TextHorizontalMode.TextCenter; tx.AlignmentPoint = at; }
            else if (just == "R") { tx.HorizontalMode = TextHorizontalMode.TextRight; tx.AlignmentPoint = at; }
        }

        /// <summary>Layer 0, by block: the reference's layer and colour show through. A width in
        /// mm becomes the nearest lineweight; below zero leaves the default.</summary>
        private static void Ink(Entity e, double mm)
        {
            e.Layer = "0";
            e.ColorIndex = 0;
            if (mm < 0) return;
            e.LineWeight = mm >= 0.375 ? LineWeight.LineWeight050 : mm > 0.1 ? LineWeight.LineWeight025 : LineWeight.LineWeight000;
        }

        private static void Add(Transaction tr, BlockTableRecord btr, Entity e)
        {
            btr.AppendEntity(e);
            tr.AddNewlyCreatedDBObject(e, true);
        }

        // ---------------------------------------------------------------- cells

        private static string TextOf(AttributeReference ar)
        {
            try { return (ar.IsMTextAttribute ? ar.MTextAttribute.Contents : ar.TextString) ?? ""; }
            catch { return ar.TextString ?? ""; }
        }

        private static void SetText(AttributeReference ar, string words)
        {
            if (ar.IsMTextAttribute)
            {
                MText mt = ar.MTextAttribute;
                mt.Contents = words ?? "";
                ar.MTextAttribute = mt;
            }
            else ar.TextString = words ?? "";
        }

        /// <summary>The words written, tag and value in turn, in the reference's LS_TB_WRITTEN record.</summary>
        private static void Remember(Transaction tr, BlockReference br, Dictionary<string, string> written)
        {
            if (br.ExtensionDictionary.IsNull) br.CreateExtensionDictionary();
            var xd = (DBDictionary)tr.GetObject(br.ExtensionDictionary, OpenMode.ForWrite);
            var vals = new List<TypedValue>();
            foreach (var kv in written)
            {
                vals.Add(new TypedValue((int)DxfCode.Text, kv.Key));
                vals.Add(new TypedValue((int)DxfCode.Text, kv.Value ?? ""));
            }
            Xrecord x;
            if (xd.Contains(TbDwg.WrittenKey)) x = (Xrecord)tr.GetObject(xd.GetAt(TbDwg.WrittenKey), OpenMode.ForWrite);
            else
            {
                x = new Xrecord();
                xd.SetAt(TbDwg.WrittenKey, x);
                tr.AddNewlyCreatedDBObject(x, true);
            }
            x.Data = new ResultBuffer(vals.ToArray());
        }

        private static BlockReference ByHandle(Database db, Transaction tr, string handle)
        {
            if (string.IsNullOrEmpty(handle)) return null;
            try
            {
                ObjectId id = db.GetObjectId(false, new Handle(Convert.ToInt64(handle, 16)), 0);
                if (id.IsNull || id.IsErased) return null;
                return tr.GetObject(id, OpenMode.ForRead) as BlockReference;
            }
            catch { return null; }
        }

        private static string SafeName(Layout lay)
        {
            try { return lay.LayoutName; } catch { return "a layout"; }
        }
    }
}
