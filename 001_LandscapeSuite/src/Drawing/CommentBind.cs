/*
 * Draws each marked comment into the active saved drawing as a red revision cloud with a delta
 * block beside it, and Unbind erases those entities again. The ribbon fills Next and NextLetter,
 * or NextUnbind, and Bind or Unbind reads and clears them. Every drawing edit happens inside one
 * CommandBridge.RunInDocument call, and only after it succeeds are the store lines written and the
 * pins refreshed. Mark tags each entity with XDATA under App holding the comment number and
 * letter, and NumberOf reads that number back, so Unbind only finds entities that Bind tagged.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Comments;
using LandscapeSuite.Data;
using Exception = System.Exception;

namespace LandscapeSuite.Drawing
{
    /// <summary>Put a comment's cloud back where it was drawn, on the spots that belong
    /// to this drawing: a comment with seats on two drawings is two clouds, one in each.
    /// The cloud keeps the number in its block and in its XDATA, on a layer named for the
    /// revision letter.</summary>
    internal static class CommentBind
    {
        /// <summary>
        /// Bind reads this and sets it to null at once, so pressing Bind a second time without
        /// marking new comments binds nothing.
        /// </summary>
        internal static List<Comment> Next;                 // the comments the ribbon marked
        internal static string NextLetter;                  // the letter the ribbon gave them
        /// <summary>
        /// Unbind reads this and sets it to null; when it is null, every tagged entity in every
        /// layout is erased.
        /// </summary>
        internal static List<int> NextUnbind;               // null = every bound cloud in the drawing
        /// <summary>
        /// The registered application name. The second XDATA value is the comment number as
        /// invariant text, and NumberOf depends on that position.
        /// </summary>
        public const string App = "LS_COMMENT";

        /// <summary>
        /// EnsureDelta builds this block only when the name is missing. A block that already has
        /// this name is reused as it stands.
        /// </summary>
        public const string Block = "LS_REVDELTA";
        /// <summary>
        /// Scaled by factorMm, which is Ink.FactorOf in model space and 1.0 on a paper layout, so
        /// 10 here means 10 sheet millimetres either way.
        /// </summary>
        private const double ArcMm = 10.0;                  // the arc every segment springs
        private const double DeltaMm = 5.0;                 // the inside of the triangle
        private const double TextMm = 2.5;                  // the letter inside it

        internal static string Bind()
        {
            // Next is cleared before any check can return, so a refused bind does not stay armed.
            // NextLetter is left as it is.
            var items = Next; var letter = NextLetter; Next = null;
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return "no drawing is open.";
            if (items == null || items.Count == 0) return "Bind is pressed from a comment (Comments, or its card): nothing to bind.";
            var path = DrawingPath.Saved(doc.Name); if (path == null) return "save the drawing first.";
            if (string.IsNullOrEmpty(letter)) letter = "X";
            var p = Db.CurrentProjectId(); var file = Db.ProjectFileOf(p);
            var wrote = new Dictionary<int, List<string>>();
            var ok = CommandBridge.RunInDocument((d, tr) =>
            {
                var db = d.Database;
                // The clamp keeps a zero factor from collapsing the cloud and the delta to
                // nothing.
                var mm = Math.Max(1e-9, Ink.FactorOf(db));
                // The app name must be registered before Mark attaches XDATA that names it.
                RegApp(db, tr);
                var layerId = EnsureLayer(db, tr, RevCloudPlan.Layer(letter));
                var delta = EnsureDelta(db, tr);
                foreach (var c in items)
                    foreach (var s in c.Spots)
                    {
                        // Spots on other drawings are skipped, so a comment seated on two drawings
                        // gets a cloud only in the one it is bound from.
                        if (!DrawingPath.Same(s.Drawing, path)) continue;
                        var modelId = SymbolUtilityServices.GetBlockModelSpaceId(db);
                        double factorMm = mm;
                        // A null Space counts as model space. A layout that no longer exists is
                        // skipped without a message, and on a layout, sizes stay in plain
                        // millimetres.
                        if (!string.Equals(s.Space ?? "Model", "Model", StringComparison.OrdinalIgnoreCase))
                        {
                            var lm = LayoutManager.Current;
                            if (!lm.LayoutExists(s.Space)) continue;
                            modelId = ((Layout)tr.GetObject(lm.GetLayoutId(s.Space), OpenMode.ForRead)).BlockTableRecordId; factorMm = 1.0;
                        }
                        var rec = (BlockTableRecord)tr.GetObject(modelId, OpenMode.ForWrite);
                        var corners = CommentPins.CornersOf(s);
                        var made = new List<string>();

                        // the cloud
                        var cloud = Cloud(corners, ArcMm * factorMm);
                        cloud.SetDatabaseDefaults(db); cloud.LayerId = layerId;
                        rec.AppendEntity(cloud); tr.AddNewlyCreatedDBObject(cloud, true);
                        Mark(cloud, c.Number, letter); made.Add(cloud.Handle.ToString());

                        // the delta: in the UCS the revision was marked in, on the corner that is up and over the most
                        Matrix3d ucs; if (!CommentGo.UcsOf(s.Ucs, out ucs)) ucs = db.CurrentSpaceId == modelId ? UcsPlace.Ucs(d.Editor) : Matrix3d.Identity;
                        var inv = ucs.Inverse();
                        // Corners are ranked by Y in the UCS, then by X. For example, corners
                        // (0,0), (10,0), (10,5) and (0,5) under the world UCS give (10,5).
                        var corner = corners.Select(pt => new Point3d(pt.X, pt.Y, 0)).OrderByDescending(pt => pt.TransformBy(inv).Y).ThenByDescending(pt => pt.TransformBy(inv).X).First();
                        var up = Vector3d.YAxis.TransformBy(ucs);
                        // The delta is lifted along the UCS up direction by 0.3 × 5 = 1.5 mm times
                        // the factor, so it sits just clear of the cloud.
                        var at = corner + up * (DeltaMm * factorMm * 0.3);
                        var br = new BlockReference(new Point3d(at.X, at.Y, 0), delta) { ScaleFactors = new Scale3d(factorMm) };
                        UcsPlace.SquareToUcs(br, ucs); br.SetDatabaseDefaults(db); br.LayerId = layerId;
                        rec.AppendEntity(br); tr.AddNewlyCreatedDBObject(br, true);
                        // Each non-constant attribute definition gets a reference. REV takes the
                        // letter and every other tag takes the comment's No.
                        foreach (ObjectId aid in (BlockTableRecord)tr.GetObject(delta, OpenMode.ForRead))
                        {
                            var ad = tr.GetObject(aid, OpenMode.ForRead) as AttributeDefinition;
                            if (ad == null || ad.Constant) continue;
                            var ar = new AttributeReference(); ar.SetAttributeFromBlock(ad, br.BlockTransform);
                            ar.TextString = ad.Tag == "REV" ? letter : c.No;
                            br.AttributeCollection.AppendAttribute(ar); tr.AddNewlyCreatedDBObject(ar, true);
                        }
                        Mark(br, c.Number, letter); made.Add(br.Handle.ToString());

                        // Entities are grouped by comment number, so a comment with several spots
                        // in this drawing still gets one bound line listing all its handles.
                        if (!wrote.TryGetValue(c.Number, out var all)) wrote[c.Number] = all = new List<string>();
                        all.AddRange(made);
                    }
            });
            // When the document run fails, neither BindWait nor the comment store is touched.
            if (!ok) return "nothing was bound (the command line said why).";

            // the spots no longer wait for nothing; then record what became of each comment
            try { BindWait.Done(p, path, items.Select(c => c.Number)); } catch (Exception ex) { Fault.Note("CommentBind — the waiting binds were not updated", ex); }
            int n = 0;
            // n counts every comment that was drawn, including any whose store line could not be
            // written.
            foreach (var kv in wrote)
            {
                var line = CommentStore.NewLine("bound");
                line.BindDrawing = path; line.BindHandles = string.Join(",", kv.Value.ToArray()); line.BindLetter = letter;
                var err = CommentStore.Add(file, kv.Key, line);
                if (err != null) Fault.Note("CommentBind — the bound line of " + Comment.Words(kv.Key) + " was not written: " + err);
                n++;
            }
            try { CommentPins.Refresh(); } catch { }
            return n == 0 ? "none of them has a spot in " + Path.GetFileNameWithoutExtension(path) + ": nothing was bound."
                : n + " comment" + (n == 1 ? "" : "s") + " bound into " + Path.GetFileNameWithoutExtension(path) + " as Rev " + letter
                    + " cloud" + (n == 1 ? "" : "s") + " on " + RevCloudPlan.Layer(letter) + " — one Ctrl+Z takes " + (n == 1 ? "it" : "them") + " back; Unbind takes out only what Bind wrote.";
        }

        internal static string Unbind()
        {
            // NextUnbind is taken and cleared before the checks, just as Bind does with Next.
            var only = NextUnbind; NextUnbind = null;
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return "no drawing is open.";
            var path = DrawingPath.Saved(doc.Name); if (path == null) return "save the drawing first.";
            var gone = new HashSet<int>();
            var ok = CommandBridge.RunInDocument((d, tr) =>
            {
                // Only layout records (model space and each paper layout) are searched, so
                // entities nested inside block definitions are not visited.
                foreach (ObjectId ln in (BlockTable)tr.GetObject(d.Database.BlockTableId, OpenMode.ForRead))
                {
                    var rec = (BlockTableRecord)tr.GetObject(ln, OpenMode.ForRead);
                    if (!rec.IsLayout) continue;
                    foreach (ObjectId eid in rec)
                    {
                        Entity e;
                        // Objects that cannot be opened are skipped rather than ending the walk.
                        try { e = tr.GetObject(eid, OpenMode.ForRead) as Entity; } catch { continue; }
                        if (e == null || e.IsErased) continue;
                        // Entities with no App XDATA, or with a number that does not parse, return
                        // 0 and are left alone.
                        int no = NumberOf(e); if (no <= 0) continue;
                        if (only != null && !only.Contains(no)) continue;
                        // gone is a set, so a comment whose cloud and delta are both erased still
                        // gets a single unbound line.
                        e.UpgradeOpen(); e.Erase(); gone.Add(no);
                    }
                }
            });
            if (!ok) return "nothing was unbound.";

            var file = Db.ProjectFileOf(Db.CurrentProjectId());
            foreach (var no in gone)
            {
                // The unbound line records only the drawing. It carries no handles or letter.
                var line = CommentStore.NewLine("unbound"); line.BindDrawing = path;
                var err = CommentStore.Add(file, no, line);
                if (err != null) Fault.Note("CommentBind — the unbound line of " + Comment.Words(no) + " was not written: " + err);
            }
            try { CommentPins.Refresh(); } catch { }
            return gone.Count == 0 ? "no cloud Bind wrote is in " + Path.GetFileNameWithoutExtension(path) + "."
                : gone.Count + " comment" + (gone.Count == 1 ? "'s" : "s'") + " bound cloud" + (gone.Count == 1 ? "" : "s")
                    + " taken out of " + Path.GetFileNameWithoutExtension(path) + " (only what Bind wrote) — one Ctrl+Z puts them back.";
        }

        /// <summary>The number a cloud of ours carries, or 0.</summary>
        private static int NumberOf(Entity e)
        {
            ResultBuffer rb = null;
            try { rb = e.GetXDataForApplication(App); } catch { rb = null; }
            if (rb == null) return 0;
            using (rb)
            {
                var v = rb.AsArray();
                // The first value is the app name and the second is the number. NumberStyles.None
                // accepts plain digits only, so text such as "-3" or " 3" gives 0.
                return v.Length >= 2 && int.TryParse(Convert.ToString(v[1].Value, CultureInfo.InvariantCulture), NumberStyles.None, CultureInfo.InvariantCulture, out int n) ? n : 0;
            }
        }

        // ----- what is drawn -----

        /// <summary>A closed polyline of arcs, about one arc length each along every side.</summary>
        private static Polyline Cloud(Point2d[] c, double arc)
        {
            var pts = new List<Point2d>();
            for (int i = 0; i < c.Length; i++)
            {
                var a = c[i]; var b = c[(i + 1) % c.Length];
                // Each side gets round(length / arc) segments, with at least one. Math.Round
                // rounds halves to even, so a 25 side with arc 10 gives 2 segments and a 35 side
                // gives 4.
                int n = Math.Max(1, (int)Math.Round(a.GetDistanceTo(b) / Math.Max(1e-9, arc)));
                // Points run from a up to, but not including, b, because the next side starts at
                // b.
                for (int s = 0; s < n; s++) pts.Add(new Point2d(a.X + (b.X - a.X) * s / n, a.Y + (b.Y - a.Y) * s / n));
            }
            var pl = new Polyline(pts.Count);
            // A bulge of 0.5 on every vertex makes each segment an arc of about 106°. Because the
            // polyline is closed, the segment from the last point back to the first is arced too.
            for (int i = 0; i < pts.Count; i++) pl.AddVertexAt(i, pts[i], 0.5, 0, 0);
            pl.Closed = true; return pl;
        }

        private static void Mark(Entity e, int number, string letter)
        {
            // Assigning XData replaces this app's earlier values on the entity. A null letter is
            // stored as an empty string.
            using (var rb = new ResultBuffer(
                new TypedValue((int)DxfCode.ExtendedDataRegAppName, App),
                new TypedValue((int)DxfCode.ExtendedDataAsciiString, number.ToString(CultureInfo.InvariantCulture)),
                new TypedValue((int)DxfCode.ExtendedDataAsciiString, letter ?? "")))
                e.XData = rb;
        }
        private static void RegApp(Database db, Transaction tr)
        {
            var t = (RegAppTable)tr.GetObject(db.RegAppTableId, OpenMode.ForRead);
            // An existing registration is left untouched, so calling this every time Bind runs is
            // harmless.
            if (t.Has(App)) return; t.UpgradeOpen();
            var r = new RegAppTableRecord { Name = App }; t.Add(r); tr.AddNewlyCreatedDBObject(r, true);
        }
        /// <summary>A layer the cloud gets — red.</summary>
        private static ObjectId EnsureLayer(Database db, Transaction tr, string name)
        {
            var t = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            // An existing layer is returned as it is, even if its colour is not red. Only a new
            // layer gets ACI 1.
            if (t.Has(name)) return t[name];
            t.UpgradeOpen();
            var r = new LayerTableRecord { Name = name, Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, 1) };
            var id = t.Add(r); tr.AddNewlyCreatedDBObject(r, true); return id;
        }

        /// <summary>The delta block: a triangle with the revision letter and the comment number.</summary>
        private static ObjectId EnsureDelta(Database db, Transaction tr)
        {
            var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            if (bt.Has(Block)) return bt[Block];
            bt.UpgradeOpen();
            var b = new BlockTableRecord { Name = Block, Origin = Point3d.Origin };
            var id = bt.Add(b); tr.AddNewlyCreatedDBObject(b, true);
            var tri = new Polyline(3);
            // The vertices form an equilateral triangle with side 5 and height 5·√3/2 ≈ 4.33.
            // TextMm is also 2.5, so the half-width matches it.
            tri.AddVertexAt(0, new Point2d(-2.5, 0.0), 0, 0, 0);
            tri.AddVertexAt(1, new Point2d(TextMm, 0.0), 0, 0, 0);
            tri.AddVertexAt(2, new Point2d(0.0, 4.33), 0, 0, 0);
            // Layer 0 with colour ByBlock lets the triangle take the red of the layer the
            // reference is placed on.
            tri.Closed = true; tri.Layer = "0"; tri.ColorIndex = 0; b.AppendEntity(tri); tr.AddNewlyCreatedDBObject(tri, true);
            var style = TitleBlockWriter.EnsureStyle(db, tr, "Arial");
            // REV is centred inside the triangle at (0, 1.5), with height 2.25.
            var rev = Att("REV", "Revision letter", new Point3d(0.0, TextMm * 0.6, 0), TextMm * 0.9, style, true);
            b.AppendEntity(rev); tr.AddNewlyCreatedDBObject(rev, true);
            // NO is left-aligned at (3.75, 1.5), just past the triangle's right corner at 2.5,
            // with height 2.5.
            var no = Att("NO", "Comment number", new Point3d(TextMm * 1.5, TextMm * 0.6, 0), TextMm, style, false);
            b.AppendEntity(no); tr.AddNewlyCreatedDBObject(no, true);
            return id;
        }
        private static AttributeDefinition Att(string tag, string prompt, Point3d at, double h, ObjectId style, bool centre)
        {
            var a = new AttributeDefinition { Tag = tag, Prompt = prompt, TextString = "", Height = h, Layer = "0", ColorIndex = 0 }; a.TextStyleId = style;
            // For any alignment other than left/baseline, AlignmentPoint decides where the text
            // sits. Position is still set below for the left case.
            if (centre) { a.HorizontalMode = TextHorizontalMode.TextCenter; a.VerticalMode = TextVerticalMode.TextVerticalMid; a.AlignmentPoint = at; }
            else { a.HorizontalMode = TextHorizontalMode.TextLeft; a.VerticalMode = TextVerticalMode.TextVerticalMid; a.AlignmentPoint = at; }
            a.Position = at; return a;
        }
    }
}
