/*
 * Marks a point of another party's xref in this drawing and keeps it tied to that xref. Typed
 * picks the xref, maps the clicked point through the inverse of its block transform into the
 * xref's own coordinates, asks for a kind and a name, then inserts a marker block in model space
 * whose XData holds the record's words. Placements finds markers by that XData, not by block name;
 * Read pairs each with the xref's current transform from StateOf and MarkerJudge's verdict. Follow
 * runs Read and moves each marker judged Moved onto its expected point.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Core.SetOut;
using LandscapeSuite.Core.SiteUse;
using LandscapeSuite.Data;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Application;

namespace LandscapeSuite.Drawing.SiteUse
{
    /// <summary>
    /// LSMARK — a point of another party's drawing (an entrance, a gate, a bus stop…) marked in
    /// this one: a marker block carrying its record (MarkerRecord, under LS_MARK) with the point
    /// in their drawing's own coordinates, so the marker can follow their drawing when it moves
    /// (LSMARKFOLLOW) and the checks can judge it (MarkerJudge).
    /// </summary>
    public static class MarkerCommand
    {
        /// <summary>
        /// EnsureBlock reuses any definition already under this name as it stands, so changing the
        /// drawn ring here does not alter drawings that already have it.
        /// </summary>
        public const string Block = "LS_MARKER";
        /// <summary>The marker's ring, in mm on the ground.</summary>
        private const double RingMm = 600;

        /// <summary>One marker as it stands in the drawing.</summary>
        public sealed class Placement
        {
            /// <summary>
            /// Parsed from the reference's XData by RecordOf; never null in a Placement.
            /// </summary>
            public MarkerRecord Rec;
            /// <summary>
            /// The reference's handle as Handle.ToString gives it, in hex; Follow matches it
            /// without regard to case.
            /// </summary>
            public string Handle = "";
            public ObjectId Id;
            /// <summary>
            /// The insertion point in this drawing's world coordinates.
            /// </summary>
            public Point3d At;
        }

        /// <summary>
        /// Editor failures are swallowed so a closing message cannot throw after the change has
        /// already been committed.
        /// </summary>
        private static void Say(Editor ed, string s)
        {
            try { ed.WriteMessage("\n" + Brand.LinePrefix + " " + s); }
            catch { }
        }

        /// <summary>The marker record a block reference carries; null when it is not a marker.</summary>
        public static MarkerRecord RecordOf(BlockReference br)
        {
            if (br == null) return null;
            try
            {
                // Only XData under MarkerRecord.App is read; a reference without it yields null
                // here and is not a marker.
                using (var rb = br.GetXDataForApplication(MarkerRecord.App))
                {
                    if (rb == null) return null;
                    var words = new List<string>();
                    // Only 1000-code strings are kept, in their stored order, which is the order
                    // rec.Words() wrote them in Typed; the 1001 app name is skipped.
                    foreach (TypedValue tv in rb) if (tv.TypeCode == 1000) words.Add(tv.Value as string);
                    // Any throw while reading, including from Parse, counts as not a marker.
                    return MarkerRecord.Parse(words);
                }
            }
            catch { return null; }
        }

        /// <summary>Every marker in model space.</summary>
        public static List<Placement> Placements(Database db, Transaction tr)
        {
            var list = new List<Placement>();
            var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
            foreach (ObjectId id in ms)
            {
                string dxf;
                // The DXF name is checked before opening, so only INSERT entities are opened at
                // all.
                try { dxf = id.ObjectClass.DxfName; } catch { continue; }
                if (dxf != "INSERT") continue;
                var br = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
                if (br == null || br.IsErased) continue;
                var rec = RecordOf(br);
                if (rec != null) list.Add(new Placement { Rec = rec, Handle = br.Handle.ToString(), Id = id, At = br.Position });
            }
            return list;
        }

        /// <summary>What the drawing says of the xref a marker was given: there, loaded, and where it puts their points.</summary>
        private static XrefState StateOf(Database db, Transaction tr, MarkerRecord m)
        {
            var s = new XrefState();
            // Each early return gives the state as freshly made, so a missing, unparsable or
            // erased xref handle reaches MarkerJudge the same way.
            if (m == null || string.IsNullOrEmpty(m.XrefHandle)) return s;
            long v;
            // Handles are stored as hex strings, so they are parsed as hexadecimal, e.g. "1A3F" is
            // 6719.
            if (!long.TryParse(m.XrefHandle, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out v)) return s;
            ObjectId id;
            if (!db.TryGetObjectId(new Handle(v), out id) || id.IsNull || id.IsErased) return s;
            var br = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
            if (br == null) return s;
            s.Found = true;
            var def = tr.GetObject(br.BlockTableRecord, OpenMode.ForRead) as BlockTableRecord;
            // A block that is not an xref counts as loaded; an xref counts only when resolved.
            s.Loaded = def != null && (!def.IsFromExternalReference || def.XrefStatus == XrefStatus.Resolved);
            var t = br.BlockTransform;
            // Only the 2D part of the block transform is kept: the rotation and scale terms and
            // the X and Y offsets. An unrotated, unscaled xref inserted at (100,50) gives A=1,
            // B=0, C=100, D=0, E=1, F=50.
            s.Transform = new Affine2 { A = t[0, 0], B = t[0, 1], C = t[0, 3], D = t[1, 0], E = t[1, 1], F = t[1, 3] };
            return s;
        }

        /// <summary>The markers read for the checks: each judged against their drawing as it stands.</summary>
        public static List<CheckMarker> Read(Database db, Transaction tr, double mmPerU)
        {
            var list = new List<CheckMarker>();
            // A zero, negative or NaN unit falls back to 1 mm per unit.
            if (!(mmPerU > 0)) mmPerU = 1;
            // With metres (1000 mm per unit) the tolerance is 0.001 units, in both directions
            // passed to Judge.
            double tol = 1.0 / mmPerU;   // one millimetre
            string baseId = "";
            try
            {
                var sys = CoordTags.ReadSystem(db, tr);
                if (sys != null && sys.Kind == ReadsIn.Base && !string.IsNullOrEmpty(sys.Mark))
                {
                    // The base marker's id is the part of Mark before the first bar; "abc|7F"
                    // gives "abc", and a mark without a bar is taken whole.
                    int bar = sys.Mark.IndexOf('|');
                    baseId = bar < 0 ? sys.Mark : sys.Mark.Substring(0, bar);
                }
            }
            catch { baseId = ""; }
            Dictionary<string, int> datums;
            try { datums = SetOut.SetOutDatumDraw.MarkerDatums(db, tr); }
            catch { datums = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase); }
            // Caches each usage's name by UsageId, so Db.FindUsage runs once per kind; a null id
            // is keyed as "".
            var names = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var p in Placements(db, tr))
            {
                var at = new LayPt(p.At.X, p.At.Y);
                LayPt should;
                var v = MarkerJudge.Judge(p.Rec, StateOf(db, tr, p.Rec), at, tol, tol, out should);
                string un;
                if (!names.TryGetValue(p.Rec.UsageId ?? "", out un))
                {
                    try { var u = Db.FindUsage(p.Rec.UsageId); un = u == null ? "" : u.Name ?? ""; } catch { un = ""; }
                    names[p.Rec.UsageId ?? ""] = un;
                }
                int d = 0, k;
                // Datum counts may be keyed by handle, by record id, or by both joined with a bar;
                // all three lookups are added together.
                foreach (var key in new[] { p.Handle, p.Rec.Id, p.Rec.Id + "|" + p.Handle })
                    if (datums.TryGetValue(key, out k)) d += k;
                list.Add(new CheckMarker
                {
                    Handle = p.Handle, Id = p.Rec.Id ?? "", Name = p.Rec.Name ?? "", UsageId = p.Rec.UsageId ?? "",
                    UsageName = un, Xref = p.Rec.Xref ?? "", At = at, ShouldBe = should, Verdict = v,
                    IsBase = baseId.Length > 0 && baseId == p.Rec.Id, Datums = d,
                });
            }
            return list;
        }

        /// <summary>LSMARKFOLLOW: every marker whose drawing moved follows it.</summary>
        public static int Follow(Document doc) { return Follow(doc, null); }

        /// <summary>The named marker (or, with none named, every one) whose drawing moved is put back on its point.</summary>
        public static int Follow(Document doc, string handle)
        {
            if (doc == null) return 0;
            int moved = 0;
            // The count is kept inside the lambda and read after it returns, for both the message
            // and the result.
            CommandBridge.RunInDocument((d, tr) =>
            {
                double mmPerU;
                try { mmPerU = ThumbnailService.MmPerUnitOf(d.Database); } catch { mmPerU = 1; }
                foreach (var m in Read(d.Database, tr, mmPerU))
                {
                    // Only markers whose xref has moved are touched; other verdicts are left
                    // alone.
                    if (m.Verdict != MarkerVerdict.Moved) continue;
                    // With a handle given, only that one marker may move; with none, every moved
                    // marker does.
                    if (!string.IsNullOrEmpty(handle) && !string.Equals(handle, m.Handle, StringComparison.OrdinalIgnoreCase)) continue;
                    var br = SetOut.SetOutActs.OpenAny(d.Database, tr, m.Handle, OpenMode.ForWrite) as BlockReference;
                    if (br == null) continue;
                    // A pure translation by ShouldBe minus At; the marker keeps its rotation and
                    // scale. At (10,5) with ShouldBe (12,5) moves it 2 units along X.
                    br.TransformBy(Matrix3d.Displacement(new Vector3d(m.ShouldBe.X - m.At.X, m.ShouldBe.Y - m.At.Y, 0)));
                    moved++;
                }
            });
            Say(doc.Editor, moved == 0 ? "every marker stands on its point — nothing moved."
                : moved + (moved == 1 ? " marker follows its drawing" : " markers follow their drawings") + " — one Ctrl+Z takes it back.");
            return moved;
        }

        // ------------------------------------------------------------ LSMARK

        private static ObjectId EnsureBlock(Database db, Transaction tr)
        {
            var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            if (bt.Has(Block)) return bt[Block];
            // The table is opened for write only when a definition has to be added.
            bt.UpgradeOpen();
            var def = new BlockTableRecord { Name = Block, Origin = Point3d.Origin, Comments = "Landscape Suite: a point marked from another drawing (LSMARK)." };
            var id = bt.Add(def);
            tr.AddNewlyCreatedDBObject(def, true);
            // The ring's radius is half of 600, drawn in mm; Typed scales each insertion by
            // 1/mmPerU, so in a metre drawing the ring is 0.6 units across.
            double r = RingMm / 2;
            var parts = new List<Entity>
            {
                new Circle(Point3d.Origin, Vector3d.ZAxis, r),
                new Line(new Point3d(-r, 0, 0), new Point3d(r, 0, 0)),
                new Line(new Point3d(0, -r, 0), new Point3d(0, r, 0)),
            };
            foreach (var e in parts)
            {
                // Layer 0 with colour 0 (ByBlock) lets the parts take the colour of the reference
                // that holds them.
                e.Layer = "0"; e.ColorIndex = 0;
                def.AppendEntity(e);
                tr.AddNewlyCreatedDBObject(e, true);
            }
            return id;
        }

        /// <summary>
        /// LSMARK: pick their drawing (the xref), click the point on it, say what it is (the
        /// marker kinds), and name it; the marker is drawn there with the point kept in their
        /// drawing's coordinates. One Ctrl+Z.
        /// </summary>
        public static void Typed()
        {
            var doc = AcApp.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            if (DrawingLock.Refuse(ActCommands.Mark)) return;
            var ed = doc.Editor; var db = doc.Database;
            var pe = new PromptEntityOptions("\n" + Brand.LinePrefix + " Select their drawing (the xref the point is on): ");
            pe.SetRejectMessage("\nan xref is a block reference.");
            pe.AddAllowedClass(typeof(BlockReference), false);
            var per = ed.GetEntity(pe);
            if (per.Status != PromptStatus.OK) { Say(ed, "nothing marked."); return; }
            string xrefName = "", xrefHandle = "";
            Matrix3d toTheirs = Matrix3d.Identity;
            // This transaction only reads; it is committed at each exit, including when the pick
            // is not an xref.
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var br = (BlockReference)tr.GetObject(per.ObjectId, OpenMode.ForRead);
                var def = tr.GetObject(br.BlockTableRecord, OpenMode.ForRead) as BlockTableRecord;
                if (def == null || !def.IsFromExternalReference) { tr.Commit(); Say(ed, "that is not another drawing (an xref) — nothing marked."); return; }
                xrefName = def.Name; xrefHandle = br.Handle.ToString();
                // The inverse of the xref's block transform maps this drawing's world coordinates
                // into theirs.
                toTheirs = br.BlockTransform.Inverse();
                tr.Commit();
            }
            var pp = ed.GetPoint(new PromptPointOptions("\n" + Brand.LinePrefix + " Click the point on " + xrefName + ": "));
            if (pp.Status != PromptStatus.OK) { Say(ed, "nothing marked."); return; }
            // The clicked point comes in the current UCS; it is moved to world first, then into
            // their coordinates. With the xref unrotated at (100,50), a world point (103,52)
            // becomes local (3,2).
            var world = pp.Value.TransformBy(ed.CurrentUserCoordinateSystem);
            var local = world.TransformBy(toTheirs);

            List<Usage> kinds;
            try { kinds = Db.MarkerUsages(); } catch { kinds = null; }
            // Kinds from the database are used when there are any; otherwise the built-in list.
            if (kinds == null || kinds.Count == 0) kinds = MarkerKinds.All();
            var pk = new PromptKeywordOptions("\n" + Brand.LinePrefix + " What is it [" + string.Join("/", kinds.Select(k => MarkerKinds.Keyword(k.Name)).ToArray()) + "] <"
                + MarkerKinds.Keyword(kinds[0].Name) + ">: ") { AllowNone = true, AppendKeywordsToMessage = false };
            foreach (var k in kinds) pk.Keywords.Add(MarkerKinds.Keyword(k.Name));
            var kr = ed.GetKeywords(pk);
            // Pressing Enter (None) is accepted and takes the first kind as the default.
            if (kr.Status != PromptStatus.OK && kr.Status != PromptStatus.None) { Say(ed, "nothing marked."); return; }
            // A keyword that matches no kind also falls back to the first kind.
            var kind = kr.Status == PromptStatus.None ? kinds[0]
                : kinds.FirstOrDefault(k => MarkerKinds.Keyword(k.Name) == kr.StringResult) ?? kinds[0];
            int n;
            using (var tr = db.TransactionManager.StartTransaction())
            { n = Placements(db, tr).Count(p => p.Rec.UsageId == kind.Id); tr.Commit(); }
            string dflt = kind.Name + " " + (n + 1);
            var ns = ed.GetString(new PromptStringOptions("\n" + Brand.LinePrefix + " Its name <" + dflt + ">: ") { AllowSpaces = true });
            // Only Cancel stops here; an empty or blank answer takes the default name.
            if (ns.Status == PromptStatus.Cancel) { Say(ed, "nothing marked."); return; }
            string name = string.IsNullOrWhiteSpace(ns.StringResult) ? dflt : ns.StringResult.Trim();

            string job = "";
            try { job = Db.CurrentProjectId(); } catch { job = ""; }
            var rec = new MarkerRecord
            {
                Id = Guid.NewGuid().ToString("N"), UsageId = kind.Id ?? "", Name = name,
                Xref = xrefName, XrefHandle = xrefHandle, Lx = local.X, Ly = local.Y, JobId = job ?? "",
            };
            double mmPerU;
            try { mmPerU = ThumbnailService.MmPerUnitOf(db); } catch { mmPerU = 1; }
            if (!(mmPerU > 0)) mmPerU = 1;
            bool done = CommandBridge.RunInDocument((d, tr) =>
            {
                var ddb = d.Database;
                var blockId = EnsureBlock(ddb, tr);
                BlockPlacer.EnsureApp(ddb, tr, MarkerRecord.App);
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(ddb), OpenMode.ForWrite);
                // The marker is placed flat at Z 0 in world coordinates, scaled so the ring keeps
                // its size on the ground.
                var br = new BlockReference(new Point3d(world.X, world.Y, 0), blockId) { ScaleFactors = new Scale3d(1.0 / mmPerU) };
                br.LayerId = LayerState.Ensure(ddb, tr, ToolLayers.Of(ToolLayers.UsageMarkers), 4);
                ms.AppendEntity(br);
                tr.AddNewlyCreatedDBObject(br, true);
                // The 1001 app name must come first; the words follow as 1000 strings in the order
                // RecordOf reads them back.
                var rb = new ResultBuffer(new TypedValue(1001, MarkerRecord.App));
                foreach (var w in rec.Words()) rb.Add(new TypedValue(1000, w));
                br.XData = rb;
            });
            // When the document refuses the change, nothing of the block, layer or marker is kept.
            if (!done) { Say(ed, "the drawing refused the change — nothing marked."); return; }
            Say(ed, name + " (" + kind.Name + ") marked on " + xrefName + ": it follows their drawing (LSMARKFOLLOW). One Ctrl+Z takes it back.");
        }
    }
}
