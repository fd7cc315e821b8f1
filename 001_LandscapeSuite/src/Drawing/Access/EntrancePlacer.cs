/*
 * Marks accessible entrances as block references that carry text words in extended data under one
 * application name, and takes such marks off again. EntranceMark writes a mark as the words EN:id
 * and N:name and reads them back from a reference. Typed takes a point and a name, counts the
 * existing marks to offer a default name, and then, inside one document transaction, ensures the
 * block definition, registers the application, inserts the reference scaled to the drawing's unit
 * and attaches the words. AskRemove uses the objects already picked and erases only those that
 * read back as entrance marks.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Application;

namespace LandscapeSuite.Drawing.Access
{
    /// <summary>
    /// An accessible entrance marked on the plan: a block reference carrying its id and name
    /// under the LS_ENTRANCE application. The route walk reads every one as a door.
    /// </summary>
    public sealed class EntranceMark
    {
        /// <summary>
        /// Writing and reading both key on this application name, and Typed registers it before
        /// attaching any data.
        /// </summary>
        public const string App = "LS_ENTRANCE";

        public string Id = "";
        public string Name = "";

        /// <summary>The words the mark carries: EN:id, then N:name.</summary>
        public List<string> Words()
        {
            var w = new List<string> { "EN:" + Id };
            // The name word is left out when the name is empty, and Read then gives the mark an
            // empty name.
            if (!string.IsNullOrEmpty(Name)) w.Add("N:" + Name);
            return w;
        }

        /// <summary>The entrance a block reference marks; null when it is not an entrance mark.</summary>
        public static EntranceMark Read(BlockReference br, Transaction tr)
        {
            if (br == null) return null;
            try
            {
                using (var rb = br.GetXDataForApplication(App))
                {
                    if (rb == null) return null;
                    EntranceMark m = null;
                    string name = "";
                    foreach (TypedValue tv in rb)
                    {
                        // Only plain string values are read, so the 1001 value that heads the data
                        // is skipped.
                        if (tv.TypeCode != 1000) continue;
                        var s = tv.Value as string ?? "";
                        // An EN: word with nothing after it makes no mark; if several EN: words
                        // appear, the last one wins.
                        if (s.StartsWith("EN:", StringComparison.Ordinal) && s.Length > 3) m = new EntranceMark { Id = s.Substring(3) };
                        else if (s.StartsWith("N:", StringComparison.Ordinal)) name = s.Substring(2);
                    }
                    // The name is set after the loop, so word order does not matter: N:Main
                    // followed by EN:ab12 still reads as Id ab12 with Name Main.
                    if (m != null) m.Name = name;
                    return m;
                }
            }
            catch { return null; }
        }
    }

    /// <summary>
    /// LSACCDOOR — marks the door the accessible routes go to: click it on the building's edge,
    /// name it (Entrance n by default), one Ctrl+Z. "Not an Entrance" takes the marks picked off.
    /// </summary>
    public static class EntrancePlacer
    {
        public const string Block = "LS_ACC_ENTRANCE";
        private const string Cmd = "LSACCDOOR";

        /// <summary>The mark's size: a ring this wide across, in mm on the ground.</summary>
        private const double RingMm = 800;

        private static void Say(Editor ed, string s)
        {
            // Output errors are swallowed so that a failed message cannot stop the command.
            try { ed.WriteMessage("\n" + Brand.LinePrefix + " " + Cmd + " › " + s); }
            catch { }
        }

        /// <summary>The entrance mark's definition: a ring with an arrow into it, drawn in mm.</summary>
        private static ObjectId EnsureBlock(Database db, Transaction tr)
        {
            var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            // A definition with this name is reused as it is, whatever it draws.
            if (bt.Has(Block)) return bt[Block];
            // The table is reopened for write only when a definition has to be added.
            bt.UpgradeOpen();
            var def = new BlockTableRecord { Name = Block, Origin = Point3d.Origin, Comments = "Landscape Suite: an accessible entrance (LSACCDOOR)." };
            var id = bt.Add(def);
            tr.AddNewlyCreatedDBObject(def, true);
            // With the 800 mm ring, r is 400: the shaft runs from (0,-800) to the centre and the
            // heads start at (-200,-200) and (200,-200), so the arrow points up into the ring.
            double r = RingMm / 2;
            var parts = new List<Entity>
            {
                new Circle(Point3d.Origin, Vector3d.ZAxis, r),
                new Line(new Point3d(0, -2 * r, 0), new Point3d(0, 0, 0)),
                new Line(new Point3d(-r / 2, -r / 2, 0), new Point3d(0, 0, 0)),
                new Line(new Point3d(r / 2, -r / 2, 0), new Point3d(0, 0, 0)),
            };
            foreach (var e in parts)
            {
                // Layer 0 with ByBlock colour lets the parts show in the inserted reference's
                // layer and colour.
                e.Layer = "0"; e.ColorIndex = 0;
                def.AppendEntity(e);
                tr.AddNewlyCreatedDBObject(e, true);
            }
            return id;
        }

        /// <summary>The entrance marks in model space.</summary>
        private static List<EntranceMark> All(Database db, Transaction tr)
        {
            var list = new List<EntranceMark>();
            // Only model space is searched, so marks inside other blocks or layouts are not
            // counted.
            var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
            foreach (ObjectId id in ms)
            {
                var br = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
                if (br == null || br.IsErased) continue;
                var m = EntranceMark.Read(br, tr);
                if (m != null) list.Add(m);
            }
            return list;
        }

        /// <summary>LSACCDOOR: one entrance marked where the door is clicked.</summary>
        public static void Typed()
        {
            var doc = AcApp.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            var ed = doc.Editor; var db = doc.Database;
            if (DrawingLock.Refuse(Cmd)) return;
            var pr = ed.GetPoint(new PromptPointOptions("\n" + Brand.LinePrefix + " Click the door on the building's edge: "));
            if (pr.Status != PromptStatus.OK) { Say(ed, "nothing marked."); return; }
            // The point is given in the current UCS and is turned into world coordinates for the
            // insertion.
            var at = pr.Value.TransformBy(ed.CurrentUserCoordinateSystem);
            int n = 0;
            // Only the count is needed here. With two marks already placed the default becomes
            // "Entrance 3"; after a removal a default can repeat an existing name.
            using (var tr = db.TransactionManager.StartTransaction()) { n = All(db, tr).Count; tr.Commit(); }
            string dflt = "Entrance " + (n + 1);
            var ps = new PromptStringOptions("\n" + Brand.LinePrefix + " Its name <" + dflt + ">: ") { AllowSpaces = true };
            var name = ed.GetString(ps);
            // Only a cancel stops the command; an empty answer takes the default.
            if (name.Status == PromptStatus.Cancel) { Say(ed, "nothing marked."); return; }
            string said = string.IsNullOrWhiteSpace(name.StringResult) ? dflt : name.StringResult.Trim();
            double mmPerU;
            try { mmPerU = ThumbnailService.MmPerUnitOf(db); } catch { mmPerU = 1; }
            // The negated test also catches NaN, so zero, negative or NaN results fall back to 1
            // mm per unit.
            if (!(mmPerU > 0)) mmPerU = 1;
            // A fresh id for each mark, written as 32 hex digits without hyphens.
            var mark = new EntranceMark { Id = Guid.NewGuid().ToString("N"), Name = said };
            bool done = CommandBridge.RunInDocument((d, tr) =>
            {
                var ddb = d.Database;
                var blockId = EnsureBlock(ddb, tr);
                BlockPlacer.EnsureApp(ddb, tr, EntranceMark.App);
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(ddb), OpenMode.ForWrite);
                // The mark is drawn in mm, so the drawing's unit sizes it.
                var br = new BlockReference(at, blockId) { ScaleFactors = new Scale3d(1.0 / mmPerU) };
                // The entrances layer is ensured with colour index 4 before the reference is put
                // on it.
                br.LayerId = LayerState.Ensure(ddb, tr, ToolLayers.Of(ToolLayers.Entrances), 4);
                // The mark turns with the UCS X axis, so its arrow stays upright in the current
                // view frame.
                br.Rotation = UcsPlace.RotationOfUcsX(ed);
                ms.AppendEntity(br);
                tr.AddNewlyCreatedDBObject(br, true);
                var rb = new ResultBuffer(new TypedValue(1001, EntranceMark.App));
                foreach (var w in mark.Words()) rb.Add(new TypedValue(1000, w));
                // The data is attached after the reference is added, under the application
                // registered above.
                br.XData = rb;
            });
            if (!done) { Say(ed, "the drawing refused the change — nothing marked."); return; }
            Say(ed, said + " marked: the accessible routes go to it. One Ctrl+Z takes it back.");
        }

        /// <summary>"Not an Entrance": the entrance marks among the things picked are taken off, one Ctrl+Z.</summary>
        public static void AskRemove()
        {
            var doc = AcApp.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            var ed = doc.Editor;
            ObjectId[] ids = null;
            try
            {
                // The implied selection is read without prompting, so the marks must be picked
                // before the command runs.
                var sel = ed.SelectImplied();
                if (sel.Status == PromptStatus.OK && sel.Value != null) ids = sel.Value.GetObjectIds();
            }
            catch { ids = null; }
            if (ids == null || ids.Length == 0) { Say(ed, "pick the entrance first — nothing changed."); return; }
            var names = new List<string>();
            CommandBridge.RunInDocument((d, tr) =>
            {
                foreach (var id in ids)
                {
                    // Null or erased ids, and ids that belong to another drawing, are passed over.
                    if (id.IsNull || id.IsErased || id.Database != d.Database) continue;
                    var br = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
                    var m = EntranceMark.Read(br, tr);
                    if (m == null) continue;
                    // Each reference is opened for read and upgraded only once it reads as a mark,
                    // so other picked objects stay untouched.
                    br.UpgradeOpen();
                    br.Erase();
                    names.Add(string.IsNullOrEmpty(m.Name) ? "an entrance" : m.Name);
                }
            });
            // The message is built from the collected names, with "is" or "are" and "it" or "them"
            // chosen by count.
            Say(ed, names.Count == 0 ? "none of these is an entrance mark — nothing changed."
                : string.Join(", ", names.ToArray()) + (names.Count == 1 ? " is" : " are") + " no longer an entrance. One Ctrl+Z puts "
                    + (names.Count == 1 ? "it" : "them") + " back.");
        }
    }
}
