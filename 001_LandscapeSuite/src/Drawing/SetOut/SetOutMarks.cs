/*
 * Builds and keeps up the block that marks a setting-out point in the drawing. EnsureBlock defines
 * it once, as a ring, a cross and a number attribute. Draw inserts a scaled, rotated reference of
 * it in model space, fills in the number and attaches the mark's words. SetShown and MoveTo later
 * change an existing reference's number, visibility and position in place, and Num gives the text
 * for a number. Every method except UcsTurn and Num works inside a transaction that the caller
 * opens and commits.
 */
using System;
using System.Globalization;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using LandscapeSuite.Core;
using LandscapeSuite.Core.SetOut;

namespace LandscapeSuite.Drawing.SetOut
{
    /// <summary>The on-screen mark of a setting-out point.</summary>
    public static class SetOutMarks
    {
        public const string Block = "LS_SETOUT_POINT";
        public const string NumberTag = "NO";

        // A ring, a small cross and the point number.
        public const double TextMm = 2.5;
        public const double RingMm = 1.0;
        public const double CrossMm = 1.6;

        /// <summary>
        /// A block that already exists under this name is returned as it is, without checking its
        /// contents, so changes to the geometry below reach only drawings that lack the block. The
        /// table is opened for write only when the block must be added.
        /// </summary>
        internal static ObjectId EnsureBlock(Database db, Transaction tr)
        {
            var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            if (bt.Has(Block)) return bt[Block];

            bt.UpgradeOpen();
            var def = new BlockTableRecord
            {
                Name = Block,
                Origin = Point3d.Origin,
                Comments = "Landscape Suite: a setting-out point (LSSOP). Its number is kept (SO9).",
            };
            var id = bt.Add(def);
            tr.AddNewlyCreatedDBObject(def, true);

            // Entities sit on layer 0 with colour ByBlock, so each reference's own layer and
            // colour decide how the mark looks.
            var circle = new Circle(Point3d.Origin, Vector3d.ZAxis, RingMm)
                { Layer = "0", ColorIndex = 0 };
            def.AppendEntity(circle); tr.AddNewlyCreatedDBObject(circle, true);

            // Each cross arm runs from -1.6 to +1.6, a 3.2 span, so it reaches past the ring of
            // radius 1.0.
            var h = new Line(new Point3d(-CrossMm, 0, 0), new Point3d(CrossMm, 0, 0)) { Layer = "0", ColorIndex = 0 };
            def.AppendEntity(h); tr.AddNewlyCreatedDBObject(h, true);
            var v = new Line(new Point3d(0, -CrossMm, 0), new Point3d(0, CrossMm, 0)) { Layer = "0", ColorIndex = 0 };
            def.AppendEntity(v); tr.AddNewlyCreatedDBObject(v, true);

            // The number sits to the right of the ring. It is not Constant, which matters because
            // Draw skips constant definitions when it creates attribute references.
            var def0 = new AttributeDefinition(new Point3d(2.0, 0.4, 0), "", NumberTag,
                "Point number", ObjectId.Null)
                { Height = TextMm, Layer = "0", ColorIndex = 0, Preset = false, Verifiable = false, Constant = false };
            def.AppendEntity(def0); tr.AddNewlyCreatedDBObject(def0, true);

            return id;
        }

        /// <summary>The turn of the current screen, so the mark's number reads the way
        /// the surveyor sits.</summary>
        internal static double UcsTurn(Editor ed)
        {
            // The angle comes in radians from the UCS X axis, so an X axis of (0,1,0) gives π/2.
            // Any failure falls back to 0.
            try { var x = ed.CurrentUserCoordinateSystem.CoordinateSystem3d.Xaxis; return Math.Atan2(x.Y, x.X); }
            catch { return 0; }
        }

        /// <summary>Draws one block reference where it belongs, with its number showing.</summary>
        internal static ObjectId Draw(Database db, Transaction tr,
            double x, double y, double turn, string number, bool hidden, SetOutMark mark)
        {
            var blockId = EnsureBlock(db, tr);
            var ms = (BlockTableRecord)tr.GetObject(
                SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);

            // A marker follows the drawing's unit.
            double factor = 1.0;
            try { factor = Ink.FactorOf(db); } catch { factor = 1.0; }
            // The test also catches zero, negative values and NaN, because NaN > 0 is false.
            if (!(factor > 0)) factor = 1.0;
            // The scale is uniform, so a factor of 1000 turns the 1.0 ring radius into 1000
            // drawing units.
            var br = new BlockReference(new Point3d(x, y, 0), blockId)
                { ScaleFactors = new Scale3d(factor), Rotation = turn, ColorIndex = 256 };
            br.LayerId = LayerState.Ensure(db, tr, CoordFormat.Layer, 0);
            ms.AppendEntity(br); tr.AddNewlyCreatedDBObject(br, true);

            var bd = (BlockTableRecord)tr.GetObject(blockId, OpenMode.ForRead);
            // Each attribute reference takes its place, turn and scale from the new reference
            // through BlockTransform.
            foreach (ObjectId id in bd)
            {
                var def = tr.GetObject(id, OpenMode.ForRead) as AttributeDefinition;
                if (def == null || def.Constant) continue;
                var ar = new AttributeReference();
                ar.SetAttributeFromBlock(def, br.BlockTransform);
                ar.TextString = number ?? "";
                // A hidden number keeps its text and is only made invisible.
                ar.Invisible = hidden;
                br.AttributeCollection.AppendAttribute(ar);
                tr.AddNewlyCreatedDBObject(ar, true);
            }

            // The mark's words go onto the reference under "LS_SETOUT", tying the marker back to
            // its mark.
            SetOutStore.SetWords(db, tr, br, "LS_SETOUT", mark.Words(), "a setting-out marker");
            return br.ObjectId;
        }

        /// <summary>Whether the marker shows, and where.</summary>
        internal static bool SetShown(Transaction tr, BlockReference br, string number, bool hidden)
        {
            // The method returns true only when a "NO" attribute had its text or visibility
            // changed. A reference without that tag returns false.
            bool done = false;
            foreach (ObjectId id in br.AttributeCollection)
            {
                var ar = tr.GetObject(id, OpenMode.ForRead) as AttributeReference;
                if (ar == null || ar.Tag != NumberTag) continue;
                // An attribute is opened for write only when it differs, and a null number counts
                // as "".
                if (ar.TextString != (number ?? "") || ar.Invisible != hidden)
                {
                    ar.UpgradeOpen();
                    ar.TextString = number ?? "";
                    ar.Invisible = hidden;
                    done = true;
                }
            }
            return done;
        }

        internal static void MoveTo(BlockReference br, double x, double y)
        {
            // Only X and Y move, so Z stays as it was. A shift under 1e-12 returns early without
            // opening the reference for write.
            var d = new Vector3d(x - br.Position.X, y - br.Position.Y, 0);
            if (d.Length < 1e-12) return;
            if (!br.IsWriteEnabled) br.UpgradeOpen();
            br.TransformBy(Matrix3d.Displacement(d));
        }

        /// <summary>
        /// A number of zero or below gives "", so Num(0) is "" and Num(12) is "12". The invariant
        /// culture keeps the digits free of local formatting.
        /// </summary>
        internal static string Num(int n) { return n <= 0 ? "" : n.ToString(CultureInfo.InvariantCulture); }
    }
}
